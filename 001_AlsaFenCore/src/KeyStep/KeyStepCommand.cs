namespace AlsaFen.Core.KeyStep;

/// <summary>A KeyStep message. Every command is sent as a SYSEX block.</summary>
public enum KeyStepCommand : ushort
{
    /// <summary>
    /// The values are the command codes sent in the SYSEX block, so changing one changes what the
    /// device receives.
    /// </summary>
    ReadSetting = 0x2A89,
    WriteSetting = 0x36FB,

    /// <summary>Store the live edit buffer to whichever position a select last made current.</summary>
    CommitSettings = 0x1992,

    /// <summary>Set the edit/current pattern position.</summary>
    SelectPattern = 0x3E69,

    /// <summary>
    /// Pattern parameters are reached through the position a select made current.
    /// </summary>
    ReadPatternParam = 0x6CD6,
    WritePatternParam = 0x7848,
    /// <summary>
    /// Stores the pattern edits to the device.
    /// </summary>
    SavePattern = 0x1B5D,

    /// <summary>Reads one window of the pattern data.</summary>
    ReadPatternChunk = 0x08DF,

    /// <summary>
    /// Starts an upload; the data itself follows as UploadPatternChunk frames.
    /// </summary>
    BeginPatternUpload = 0x6E86,

    /// <summary>One frame of pattern data.</summary>
    UploadPatternChunk = 0x10AC,
}
