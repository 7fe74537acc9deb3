namespace AlsaFen.Core.Model;

/// <summary>What an automation lane drives.</summary>
public enum AutomationKind { Volume, Pan, Send, DeviceParam }
