using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using AlsaFen.Core.Commands;

namespace AlsaFen.Core.Collaboration;

/// <summary>
/// The <c>collab.*</c> command surface: one command model for menus, the palette and the MCP/CLI server (see
/// <see cref="Automation.AutomationServer"/>).
/// </summary>
public static class CollaborationCommands
{
    /// <summary>Catalogue category.</summary>
    public const string Category = "Collaborate";

    /// <summary>Registers the collaboration commands. Idempotent.</summary>
    /// <param name="r">The command registry (the App or headless host wiring).</param>
    /// <param name="service">The collaboration service (one per host).</param>
    /// <param name="session">The editing session all commands drive.</param>
    /// <param name="joinTarget">
    /// The session to load an accepted invitation into, asked at execution time (lets the app open a new
    /// project tab).
    /// </param>
    public static void Register(CommandRegistry r, CollaborationService service, DawSession session, System.Func<DawSession> joinTarget)
    {
        // Registration is keyed on collab.status alone; if it already exists every collab command
        // is assumed present, so calling Register again adds nothing.
        if (r.Find("collab.status") is not null) return;

        // Both parameters are optional at registration, so an absent role or user id reaches the
        // service unchanged and the service decides whether that is an error.
        var role = new CommandParameter("role", CommandParamType.String, "editor or viewer.", Required: false);
        var user = new CommandParameter("userId", CommandParamType.String, "Member's account user id (collab.status participants).", Required: false);

        // Status is the one synchronous command; every other command is async and goes through
        // Guard.
        r.Register(new CommandInfo("collab.status", "Collaboration Status",
            "Shared session of this project: role, connection, participants (link state, verification code, " +
            "what they edit), pending changes. Never returns tokens.",
            System.Array.Empty<CommandParameter>(), "{active,role,status,participants,invite,...}", false)
        { AllowInScripts = false, Category = Category }, _ => service.Status(session));

        // The invitation comes back inside a JSON object, so callers read it from the invite
        // field.
        r.RegisterAsync(new CommandInfo("collab.host", "Share Project",
            "Create a collaboration room for this project and return a single-use editor invitation (30 minutes).",
            System.Array.Empty<CommandParameter>(), "{invite}", false) { AllowInScripts = false, Category = Category },
            a => Guard(async () => new JsonObject { ["invite"] = await service.HostAsync(session, default) }));

        r.RegisterAsync(new CommandInfo("collab.invite", "Invite Collaborator",
            "Owner: a new single-use invitation with the given role.", new[] { role }, "{invite}", false)
        { AllowInScripts = false, Category = Category },
            a => Guard(async () => new JsonObject
            { ["invite"] = await service.InviteAsync(session, a.String("role"), default) }));

        // joinTarget is invoked only once the server accepted the invitation, not at registration, so
        // each join receives a freshly created session and a refused code opens none.
        r.RegisterAsync(new CommandInfo("collab.join", "Accept Invitation",
            "Join a shared project with an invitation link or code; it opens in a new project tab.",
            new[] { new CommandParameter("invite", CommandParamType.String,
                "gasstudio://collab/join/… link or the 43-character code.", true) }, "{sessionId}", false)
        { AllowInScripts = false, Category = Category },
            a => Guard(async () => new JsonObject
            { ["sessionId"] = await service.JoinAsync(a.String("invite"), joinTarget, default) }));

        // Leave returns null to match its "null" result schema; the same applies to kick and
        // setRole.
        r.RegisterAsync(new CommandInfo("collab.leave", "Leave Session",
            "Leave the shared session (the owner closes it for everyone); the project stays open.",
            System.Array.Empty<CommandParameter>(), "null", false) { AllowInScripts = false, Category = Category },
            a => Guard(async () => { await service.LeaveAsync(session); return null; }));

        r.RegisterAsync(new CommandInfo("collab.kick", "Remove Collaborator",
            "Owner: remove a member from the session.", new[] { user }, "null", false)
        { AllowInScripts = false, Category = Category },
            a => Guard(async () => { await service.KickAsync(session, a.String("userId")); return null; }));

        r.RegisterAsync(new CommandInfo("collab.setRole", "Change Collaborator Role",
            "Owner: make a member an editor or a viewer.", new[] { user, role }, "null", false)
        { AllowInScripts = false, Category = Category },
            a => Guard(async () =>
            {
                await service.SetRoleAsync(session, a.String("userId"), a.String("role"));
                return null;
            }));
    }

    /// <summary>
    /// Maps the service's expected failures to <see cref="InvalidOperationException"/> so callers (the app and
    /// the MCP server) report a message instead of a fault.
    /// </summary>
    private static async Task<JsonNode?> Guard(System.Func<Task<JsonNode?>> action)
    {
        // Only the listed exception types are rewrapped; any other exception, including argument
        // errors, propagates unchanged as a fault.
        try { return await action(); }
        catch (Exception ex) when (ex is CollabServerException or Licensing.LicenseException or System.Net.Http.HttpRequestException
            or CollabProtocolException or TaskCanceledException or System.Net.WebSockets.WebSocketException)
        {
            // The original exception is kept as the inner exception, so its message and stack stay
            // available to callers.
            throw new InvalidOperationException(ex.Message, ex);
        }
    }
}
