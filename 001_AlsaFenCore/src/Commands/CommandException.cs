/*
 * An exception that records which command failed, along with the message and an optional inner
 * exception.
 */
namespace AlsaFen.Core.Commands;

public sealed class CommandException : Exception
{
    public string Command { get; }
    public CommandException(string command, string message) : base(message) { Command = command; }
    public CommandException(string command, string message, Exception? inner) : base(message, inner) { Command = command; }
}
