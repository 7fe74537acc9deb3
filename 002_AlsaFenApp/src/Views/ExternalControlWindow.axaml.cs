/*
 * Edits the external-control settings in a dialog. The constructor copies the saved preferences
 * into the controls and routes the browse and copy buttons through operations registered on the
 * view model. Apply sends every edited value together as one "external.configure" command. The
 * _closed flag, set by the Closed event, stops registered operations and pending file picks from
 * touching the window after it has closed.
 */
using Avalonia.Input.Platform;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.External;
using AlsaFen.Core.Persistence;

namespace AlsaFen.App.Views;

public partial class ExternalControlWindow : Window
{
    private bool _closed;

    public ExternalControlWindow()
    {
        InitializeComponent();
        Closed += (_, _) => _closed = true;
    }

    public ExternalControlWindow(MainViewModel vm) : this()
    {
        DataContext = vm.External;
        var prefs = vm.Settings.ExternalControl;
        EnabledBox.IsChecked = prefs.Enabled;
        NetworkBox.IsChecked = prefs.AllowNetwork;
        McpBox.IsChecked = prefs.McpEnabled;
        McpFullToolsBox.IsChecked = prefs.McpFullTools;
        Ipv6Box.IsChecked = prefs.UseIpv6;
        TlsBox.IsChecked = prefs.TlsEnabled;
        CertificatePathBox.Text = prefs.TlsCertificatePath;
        PrivateKeyPathBox.Text = prefs.TlsPrivateKeyPath;
        TlsFields.IsVisible = prefs.TlsEnabled;
        TlsBox.IsCheckedChanged += (_, _) =>
            TlsFields.IsVisible = TlsBox.IsChecked == true;
        // These operations stay registered on the view model, so the _closed check turns them into
        // no-ops once the window is gone; the pick runs fire-and-forget.
        vm.RegisterUiOperation("external.browseCertificate", "External Control", "Choose TLS Certificate…", null, () =>
        {
            if (!_closed) _ = PickPem(CertificatePathBox, false);
        });
        vm.RegisterUiOperation("external.browsePrivateKey", "External Control", "Choose TLS Private Key…", null, () =>
        {
            if (!_closed) _ = PickPem(PrivateKeyPathBox, true);
        });
        BrowseCertificateButton.Click += (_, _) => vm.Execute("external.browseCertificate");
        BrowsePrivateKeyButton.Click += (_, _) => vm.Execute("external.browsePrivateKey");
        WebSocketPortBox.Value = prefs.WebSocketPort;
        OscPortBox.Value = prefs.OscPort;
        // The OSC port opens the session to anyone who can send it a datagram,
        // so it gets its own token instead of the WebSocket access token.
        TokenBox.TextChanged += (_, _) => OscTokenBox.Text = ExternalControlServer.OscTokenFor(TokenBox.Text ?? "");
        // The null-forgiving access means a result without a "token" entry throws here.
        string Generate() => vm.Commands.Execute("external.generateToken")["token"]!.GetValue<string>();
        // The TextChanged handler is already attached, so this assignment also fills the OSC token
        // box; an empty saved token is replaced with a freshly generated one.
        TokenBox.Text = prefs.Token.Length == 0 ? Generate() : prefs.Token;
        ShowTokenBox.IsCheckedChanged += (_, _) =>
            TokenBox.PasswordChar = OscTokenBox.PasswordChar =
                ShowTokenBox.IsChecked == true ? '\0' : '●';
        GenerateTokenButton.Click += (_, _) => TokenBox.Text = Generate();
        vm.RegisterUiOperation("external.copyMcpUrl", "External Control", "Copy Local MCP URL", null, () =>
        {
            if (!_closed) _ = CopyMcpUrl();
        });
        CopyMcpUrlButton.Click += (_, _) => vm.Execute("external.copyMcpUrl");
        CloseControlButton.Click += (_, _) => Close();
        ApplyControlButton.Click += async (_, _) =>
        {
            // Disabling the button stops a second submit while the await is pending; finally
            // re-enables it even when the command fails.
            ApplyControlButton.IsEnabled = false;
            ErrorText.Text = "";
            try
            {
                // Empty port boxes fall back to 8765 and 8766, and the cast truncates any
                // fraction. Only CommandException is shown in ErrorText; any other exception
                // escapes the handler.
                await vm.Commands.ExecuteAsync("external.configure", new JsonObject
                {
                    ["enabled"] = EnabledBox.IsChecked == true,
                    ["mcp"] = McpBox.IsChecked == true,
                    ["mcpFullTools"] = McpFullToolsBox.IsChecked == true,
                    ["ipv6"] = Ipv6Box.IsChecked == true,
                    ["tls"] = TlsBox.IsChecked == true,
                    ["certificatePath"] = CertificatePathBox.Text ?? "",
                    ["privateKeyPath"] = PrivateKeyPathBox.Text ?? "",
                    ["network"] = NetworkBox.IsChecked == true,
                    ["webSocketPort"] = (int)(WebSocketPortBox.Value ?? 8765),
                    ["oscPort"] = (int)(OscPortBox.Value ?? 8766),
                    ["token"] = TokenBox.Text ?? ""
                });
            }
            catch (AlsaFen.Core.Commands.CommandException ex) { ErrorText.Text = ex.Message; }
            finally { ApplyControlButton.IsEnabled = true; }
        };
    }

    private async Task CopyMcpUrl()
    {
        // Without a clipboard nothing is copied. The URL comes from a temporary preferences object
        // holding the current, possibly unapplied, port, IPv6 and TLS values rather than the saved
        // settings.
        if (Clipboard is { } clipboard)
            await clipboard.SetTextAsync(ExternalControlServer.LocalUrl(new ExternalControlPreferences
            {
                WebSocketPort = (int)(WebSocketPortBox.Value ?? 8765),
                UseIpv6 = Ipv6Box.IsChecked == true,
                TlsEnabled = TlsBox.IsChecked == true
            }, true));
    }

    private async Task PickPem(TextBox target, bool key)
    {
        try
        {
            var storage = StorageProvider;
            IReadOnlyList<IStorageFile> files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = key ? "Choose TLS Private Key" : "Choose TLS Certificate",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("PEM files")
                    {
                        // Private keys accept .pem and .key; certificates accept .pem, .crt and
                        // .cer.
                        Patterns = key ? ["*.pem", "*.key"] : ["*.pem", "*.crt", "*.cer"]
                    },
                    FilePickerFileTypes.All
                ]
            });
            // The window may have closed while the picker was open, so the flag is checked again
            // after the await.
            if (_closed || files.Count == 0) return;
            // A file with no local path leaves the text box unchanged.
            var path = files[0].TryGetLocalPath();
            if (path != null) target.Text = path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only I/O, access and invalid-operation failures are caught, and the message is shown
            // only while the window is open.
            if (!_closed) ErrorText.Text = "Could not choose the PEM file.";
        }
    }
}
