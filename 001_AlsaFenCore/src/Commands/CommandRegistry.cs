namespace AlsaFen.Core.Commands;

using AlsaFen.Core.Persistence;
using AlsaFen.Engine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

/// <summary>The daw command surface — console, socket and MCP all dispatch through it.</summary>
public sealed class CommandRegistry(DawSession session)
{
    /// <summary>
    /// Both tables use ordinal keys, so command names are case-sensitive.
    /// </summary>
    private readonly Dictionary<string, (CommandInfo Info, Func<CommandArgs, JsonNode?> Handler)> _commands = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (CommandInfo Info, Func<CommandArgs, Task<JsonNode?>> Handler)> _asyncCommands = new(StringComparer.Ordinal);

    internal DawSession OwnerSession => session;

    public void RegisterAsync(CommandInfo info, Func<CommandArgs, Task<JsonNode?>> handler)
    {
        OperationId.Validate(info.Id);
        // Async handlers never enter an undo group (the session makes its own Undo steps), so an
        // async command is registered as not undoable whatever its info says; CommandInfo
        // defaults to Undoable, and many async registrations leave it at that. A name is
        // rejected if it is taken in either table, which keeps sync and async names disjoint.
        info = info with { Undoable = false };
        if (_commands.ContainsKey(info.Name) || !_asyncCommands.TryAdd(info.Name, (info, handler)))
            throw new InvalidOperationException("Async commands must be unique: " + info.Name + " is taken.");
    }

    /// <summary>The failures a command reports to its caller as a <see cref="CommandException"/> with their message.</summary>
    private static bool IsCommandError(Exception exception) =>
        exception is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException or ProjectFormatException or EngineException or FormatException or System.Net.Http.HttpRequestException;

    public async Task<JsonNode?> ExecuteAsync(string name, JsonObject args)
    {
        if (_asyncCommands.TryGetValue(name, out var command))
        {
            try
            {
                return await command.Handler(new CommandArgs(command.Info, args));
            }
            catch (Exception exception) when (IsCommandError(exception))
            {
                throw new CommandException(name, exception.Message, exception);
            }
        }
        // A name missing from the async table falls through to the sync path, which reports
        // unknown commands.
        return Execute(name, args);
    }

    /// <summary>Names registered in the short, schema-less form (see <see cref="RegisterRaw"/>).</summary>
    private readonly HashSet<string> _raw = new(StringComparer.Ordinal);

    /// <summary>Registers a command in the short form, without a versioned parameter schema.</summary>
    public void RegisterRaw(CommandInfo info, Func<CommandArgs, JsonNode?> handler)
    {
        Register(info, handler);
        _raw.Add(info.Name);
    }

    /// <summary>The command when it was registered in the short form; null otherwise.</summary>
    public CommandInfo? FindRaw(string name) => _raw.Contains(name) ? Find(name) : null;

    /// <summary>Runs a command (sync or async) and gives its result, stopping the wait on cancellation.</summary>
    public async Task<T> InvokeAsync<T>(string name, JsonObject args, CancellationToken cancellationToken = default) where T : JsonNode?
    {
        cancellationToken.ThrowIfCancellationRequested();
        return (T)(await ExecuteAsync(name, args).WaitAsync(cancellationToken).ConfigureAwait(false))!;
    }

    public IEnumerable<CommandInfo> Commands => _commands.Values.Select(c => c.Info).Concat(_asyncCommands.Values.Select(c => c.Info)).OrderBy(c => c.Name, StringComparer.Ordinal);

    public void Register(CommandInfo info, Func<CommandArgs, JsonNode?> handler)
    {
        OperationId.Validate(info.Id);
        // Names must be unique across both tables; the async table is checked first because TryAdd
        // would otherwise insert before the conflict is seen.
        if (_asyncCommands.ContainsKey(info.Name) || !_commands.TryAdd(info.Name, (info, handler)))
            throw new InvalidOperationException($"Command '{info.Name}' is already registered.");
    }
    public CommandInfo? Find(string name) => _commands.TryGetValue(name, out var command) ? command.Info : _asyncCommands.TryGetValue(name, out var async) ? async.Info : null;

    public bool IsAsync(string name) => _asyncCommands.ContainsKey(name);
    /// <summary>
    /// Non-short-circuit | so both tables are always tried; true when either held the name.
    /// </summary>
    public bool Unregister(string name) => _commands.Remove(name) | _asyncCommands.Remove(name);

    public void ValidateArguments(string name, JsonObject args) =>
        new CommandArgs(Find(name) ?? throw new CommandException(name, "unknown command"), args).ValidateTypes();

    /// <summary>Runs a command by name with JSON arguments. Returns its optional result.</summary>
    public JsonNode? Execute(string name, JsonObject? args = null)
    {
        if (!_commands.TryGetValue(name, out var command))
            throw new CommandException(name, "unknown command");
        var arguments = new CommandArgs(command.Info, args ?? []);
        try
        {
        // Transport-only and view commands never dirty the project or enter history.
        if (!command.Info.Undoable) return command.Handler(arguments);

        // A hardware callback may be queued between command boundaries. Let it
        // enter its own history unit before this command captures its baseline.
        if (!session.IsRecordingMidi && session.GetTransportState() is { Recording: true, Playing: true } recording) session.PollRecording();
        JsonNode? result;
        using (session.BeginUndoGroup(command.Info.Title))
        {
            result = command.Handler(arguments);
        }
        // The command is noted only after the undo group is disposed, so a handler that throws is
        // never recorded; a null args is noted as an empty object.
        session.NoteCommand(command.Info.Id, args ?? []);
        return result;
        }
        catch (CommandException)
        {
            throw;
        }
        catch (Exception exception) when (IsCommandError(exception))
        {
            throw new CommandException(name, exception.Message, exception);
        }
    }

    /// <summary>Convenience overload with CLR values, mirroring the console syntax.</summary>
    /// <remarks>Ranked below the JSON overload, so <c>Execute(name, null)</c> means "no arguments".</remarks>
    [System.Runtime.CompilerServices.OverloadResolutionPriority(-1)]
    public JsonNode? Execute(string name, IReadOnlyDictionary<string, object?> args)
    {
        var obj = new JsonObject();
        // A later duplicate key overwrites an earlier one. Only IEnumerable<int> becomes an array;
        // other CLR values go to JsonValue.Create.
        foreach (var (key, value) in args)
            obj[key] = value switch
            {
                JsonNode node => node,
                IEnumerable<int> values => new JsonArray(values.Select(i => (JsonNode)i).ToArray()),
                null => null,
                var other => JsonValue.Create(other)
            };
        return Execute(name, obj);
    }
}

public sealed class CommandArgs
{
    private readonly CommandInfo _info;
    private readonly JsonObject _args;

    internal CommandArgs(CommandInfo info, JsonObject args)
    {
        _info = info;
        _args = args;
        // Unknown keys and missing required values are rejected at construction, before any
        // handler or undo group runs. A required parameter set to JSON null counts as missing.
        foreach (var (key, _) in args)
            if (info.Parameters.All(p => p.Name != key))
                throw new CommandException(info.Name, $"unknown parameter '{key}'");
        foreach (var parameter in info.Parameters)
            if (parameter.Required && (!args.TryGetPropertyValue(parameter.Name, out var node) || node is null))
                throw new CommandException(info.Name, $"missing required parameter '{parameter.Name}'");
    }

    /// <summary>Validates declared parameter types; called before entering history so malformed
    /// commands fail before creating transactions or dirtying the project.</summary>
    internal void ValidateTypes()
    {
        foreach (var parameter in _info.Parameters.Where(p => Has(p.Name)))
        {
            var value = _args[parameter.Name];
            switch (parameter.Type)
            {
                case CommandParamType.Number: Number(parameter.Name); break;
                case CommandParamType.Integer:
                    // A whole-valued double is accepted, e.g. 3.0 passes and 3.5 fails. No range
                    // check happens here, so 1e12 passes validation but fails later in Integer().
                    if (value is not JsonValue text || !TryNumber(text, out var integer) || !double.IsFinite(integer) || integer != Math.Floor(integer)) throw new CommandException(_info.Name, $"parameter '{parameter.Name}' must be integer");
                    break;
                case CommandParamType.Boolean: Boolean(parameter.Name); break;
                case CommandParamType.String: String(parameter.Name); break;
                case CommandParamType.IntegerList: IntegerList(parameter.Name); break;
                case CommandParamType.Json: break;
                default: throw new CommandException(_info.Name, "unknown parameter type");
            }
        }
    }

    public bool Has(string name) => _args.TryGetPropertyValue(name, out var node) && node is not null;

    public double Number(string name, double? fallback = null) =>
        Get(name, fallback, CommandParamType.Number, v => TryNumber(v, out var d) && double.IsFinite(d) ? d : null);

    public int Integer(string name, int? fallback = null) =>
        Get(name, fallback, CommandParamType.Integer, v => TryNumber(v, out var d) && d == Math.Floor(d) && d >= int.MinValue && d <= int.MaxValue ? (int)d : null);

    public ulong Id(string name) =>
        Get<ulong>(name, null, CommandParamType.Integer, v => v.TryGetValue<ulong>(out var u) ? u : TryNumber(v, out var d) && d >= 0 && d == Math.Floor(d) && d < (1UL << 53) ? (ulong)d : null);

    private static bool TryNumber(JsonValue value, out double result)
    {
        // Conversions are tried from widest to narrowest; the decimal cast may lose precision but
        // never fails.
        if (value.TryGetValue<double>(out result)) return true;
        if (value.TryGetValue<long>(out var integer)) { result = integer; return true; }
        if (value.TryGetValue<ulong>(out var unsigned)) { result = unsigned; return true; }
        if (value.TryGetValue<int>(out var int32)) { result = int32; return true; }
        if (value.TryGetValue<float>(out var single)) { result = single; return true; }
        if (value.TryGetValue<decimal>(out var number)) { result = (double)number; return true; }
        result = 0;
        return false;
    }

    public bool Boolean(string name, bool? fallback = null) =>
        Get(name, fallback, CommandParamType.Boolean, v => v.TryGetValue<bool>(out var b) ? b : null);

    public string String(string name, string? fallback = null) =>
        Get(name, fallback, CommandParamType.String, v => v.TryGetValue<string>(out var s) ? s : null)!;

    public bool? OptionalBoolean(string name) => Has(name) ? Boolean(name) : null;

    public IReadOnlyList<int>? IntegerList(string name)
    {
        // Asking for an undeclared parameter is a programming error, so it raises
        // InvalidOperationException rather than CommandException.
        if (_info.Parameters.All(p => p.Name != name)) throw new InvalidOperationException($"Command '{_info.Name}' does not declare parameter '{name}'.");
        // Absent and JSON null both give null; an empty array gives an empty list.
        if (!_args.TryGetPropertyValue(name, out var node) || node is null) return null;
        if (node is not System.Text.Json.Nodes.JsonArray arr) throw new CommandException(_info.Name, $"parameter '{name}' must be an array of integers");
        var result = new List<int>(arr.Count);
        foreach (var item in arr)
        {
            if (item is JsonValue scalar && TryNumber(scalar, out var value) && value == Math.Floor(value) && value >= int.MinValue && value <= int.MaxValue) result.Add((int)value);
            else throw new CommandException(_info.Name, $"parameter '{name}' must be an array of integers");
        }
        return result;
    }

    public double? OptionalNumber(string name) => Has(name) ? Number(name) : null;

    // Other spellings the command groups use for the readers above.
    public double Double(string name, double? fallback = null) => Number(name, fallback);
    public bool Bool(string name, bool? fallback = null) => Boolean(name, fallback);
    public bool HasValue(string name) => Has(name);
    public double RequireNumber(string name) => Number(name);
    public JsonNode? Optional(string name) => Json(name);

    public bool TryDouble(string name, out double value)
    {
        value = Has(name) ? Number(name) : 0;
        return Has(name);
    }

    /// <summary>A json-typed parameter that must be an array; null when omitted.</summary>
    public System.Text.Json.Nodes.JsonArray? JsonArray(string name) => Json(name) switch
    {
        null => null,
        System.Text.Json.Nodes.JsonArray array => array,
        _ => throw new CommandException(_info.Name, $"parameter '{name}' must be an array"),
    };

    /// <summary>An integer-list parameter read as ids; null when omitted.</summary>
    public IReadOnlyList<ulong>? IdList(string name) =>
        IntegerList(name) is { } values
            ? values.Select(v => v >= 0 ? (ulong)v : throw new CommandException(_info.Name, $"parameter '{name}' must hold ids")).ToList()
            : null;

    /// <summary>The same parameters through short reader names (Has, Int, Num, Str, Text, Bool, Numbers).</summary>
    public ParameterReader Params => new(this);

    /// <summary>An integer argument as <see cref="ParameterReader.Int"/> gives it.</summary>
    public readonly struct WholeNumber(int value, string name, string command)
    {
        public static implicit operator int(WholeNumber n) => n.Value;
        public static implicit operator long(WholeNumber n) => n.Value;
        public static implicit operator double(WholeNumber n) => n.Value;
        public static implicit operator ulong(WholeNumber n) =>
            n.Value >= 0 ? (ulong)n.Value : throw new CommandException(n.Command, $"parameter '{n.Name}' must be an id");
        public int Value => value;
        private string Name => name;
        private string Command => command;
        public override string ToString() => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public readonly struct ParameterReader(CommandArgs reader)
    {
        private readonly CommandArgs args = reader;
        public bool Has(string name) => args.Has(name);
        /// <summary>A whole number, usable both as an int and as an id (ulong; negative ids are refused).</summary>
        public WholeNumber Int(string name) => new(args.Integer(name), name, args._info.Name);
        public double Num(string name) => args.Number(name);
        public string? Str(string name) => args.Has(name) ? args.String(name) : null;
        public string Text(string name) => args.String(name);
        public IReadOnlyList<int>? IntegerList(string name) => args.IntegerList(name);
        public bool Bool(string name, bool fallback = false) => args.Boolean(name, fallback);
        public IReadOnlyList<double>? Numbers(string name)
        {
            var source = args;
            return source.Json(name) switch
            {
                null => null,
                System.Text.Json.Nodes.JsonArray array => array.Select(n => source.NumberOf(n!, name)).ToList(),
                var other => [source.NumberOf(other, name)],
            };
        }
    }

    /// <summary>Raw JSON value of a json-typed parameter, or null when omitted.</summary>
    public JsonNode? Json(string name)
    {
        if (_info.Parameters.All(p => p.Name != name))
            throw new InvalidOperationException($"Command '{_info.Name}' does not declare parameter '{name}'.");
        // JSON null is returned as null, so an explicit null cannot be told apart from an omitted
        // value.
        return _args.TryGetPropertyValue(name, out var node) ? node : null;
    }

    /// <summary>Reads a number out of an arbitrary JSON node (for json-typed parameters).</summary>
    public double NumberOf(JsonNode node, string what) =>
        node is JsonValue v && TryNumber(v, out var d) && double.IsFinite(d) ? d : throw new CommandException(_info.Name, $"{what} must be a number");

    /// <summary>
    /// Two overloads are needed because the struct constraint makes T? mean Nullable&lt;T&gt;,
    /// which cannot also cover string.
    /// </summary>
    private T Get<T>(string name, T? fallback, CommandParamType type, Func<JsonValue, T?> convert) where T : struct
    {
        if (_info.Parameters.All(p => p.Name != name))
            throw new InvalidOperationException($"Command '{_info.Name}' does not declare parameter '{name}'.");
        if (!_args.TryGetPropertyValue(name, out var node) || node is null)
            return fallback ?? throw new CommandException(_info.Name, $"missing parameter '{name}'");
        if (node is JsonValue v && convert(v) is { } value)
            return value;
        throw new CommandException(_info.Name, $"parameter '{name}' must be {type.ToString().ToLowerInvariant()}");
    }

    private string Get(string name, string? fallback, CommandParamType type, Func<JsonValue, string?> convert)
    {
        if (_info.Parameters.All(p => p.Name != name))
            throw new InvalidOperationException($"Command '{_info.Name}' does not declare parameter '{name}'.");
        if (!_args.TryGetPropertyValue(name, out var node) || node is null)
            return fallback ?? throw new CommandException(_info.Name, $"missing parameter '{name}'");
        if (node is JsonValue v && convert(v) is { } value)
            return value;
        throw new CommandException(_info.Name, $"parameter '{name}' must be {type.ToString().ToLowerInvariant()}");
    }
}
