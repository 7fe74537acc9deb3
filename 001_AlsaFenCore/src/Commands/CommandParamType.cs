namespace AlsaFen.Core.Commands;

/// <summary>
/// The JSON type a command parameter takes. <see cref="CommandArgs.ValidateTypes"/> checks each
/// declared parameter against it; the catalog shows its lower-case name.
/// </summary>
public enum CommandParamType
{
    /// <summary>A finite JSON number.</summary>
    Number,
    /// <summary>A whole JSON number (ids too).</summary>
    Integer,
    /// <summary>true or false.</summary>
    Boolean,
    /// <summary>A JSON string.</summary>
    String,
    /// <summary>A JSON array of whole numbers.</summary>
    IntegerList,
    /// <summary>Any JSON value; the handler reads and checks it.</summary>
    Json,
}
