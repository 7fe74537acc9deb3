/*
 * Decodes an OSC datagram into a flat list of messages, each holding the command name after
 * "/daw/" and its arguments as JSON nodes. Parse checks the size, then Read walks the bytes,
 * recursing into immediate bundles and adding every message to one shared list. The read helpers
 * move a shared offset by ref. Any malformed, truncated or unsupported input throws
 * FormatException.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
namespace AlsaFen.Core.External;
/// <summary>
/// OSC fields are 4-byte aligned, so any length that is not a multiple of 4 is rejected.
/// </summary>
internal static class OscPacket{internal const int MaxBytes=8192;internal static IReadOnlyList<OscMessage> Parse(ReadOnlySpan<byte> packet){if(packet.Length==0||packet.Length>MaxBytes||packet.Length%4!=0)throw new FormatException("Invalid OSC size.");List<OscMessage> messages=[];Read(packet,messages,0);return messages;}
/// <summary>
/// The limits are checked on every call, including calls for bundle elements, so a call made after
/// 32 messages throws. The 8-byte time tag must equal 1. Each element is parsed as its own slice,
/// so the trailing-byte check applies per element.
/// </summary>
static void Read(ReadOnlySpan<byte> data,List<OscMessage> messages,int depth){if(depth>4||messages.Count>=32)throw new FormatException("OSC bundle limit.");int p=0;string address=ReadString(data,ref p);if(address=="#bundle"){if(data.Length-p<8||BinaryPrimitives.ReadUInt64BigEndian(data[p..])!=1)throw new FormatException("Only immediate OSC bundles are supported.");p+=8;while(p<data.Length){int n=ReadInt(data,ref p);if(n<=0||n%4!=0||n>data.Length-p)throw new FormatException("Invalid OSC bundle element.");Read(data.Slice(p,n),messages,depth+1);p+=n;}return;}
// At most 34 tag characters allows at most 33 arguments.
if(!address.StartsWith("/daw/",StringComparison.Ordinal)||address.Length>128||address[5..].Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='.'))throw new FormatException("Expected /daw/command.name.");string tags=ReadString(data,ref p);if(!tags.StartsWith(',')||tags.Length>34)throw new FormatException("Invalid OSC type tags.");List<JsonNode?> args=[];
// Only these tags are accepted; f and d values must be finite, and N adds a null entry.
foreach(char t in tags.AsSpan(1)){switch(t){case'i':args.Add(JsonValue.Create(ReadInt(data,ref p)));break;case'f':float f=BitConverter.Int32BitsToSingle(ReadInt(data,ref p));if(!float.IsFinite(f))throw new FormatException("Nonfinite OSC number.");args.Add(JsonValue.Create(f));break;case'h':args.Add(JsonValue.Create(ReadLong(data,ref p)));break;case'd':double d=BitConverter.Int64BitsToDouble(ReadLong(data,ref p));if(!double.IsFinite(d))throw new FormatException("Nonfinite OSC number.");args.Add(JsonValue.Create(d));break;case's':args.Add(JsonValue.Create(ReadString(data,ref p)));break;case'T':args.Add(JsonValue.Create(true));break;case'F':args.Add(JsonValue.Create(false));break;case'N':args.Add(null);break;default:throw new FormatException("Unsupported OSC type tag.");}}
// The name is stored without the prefix: "/daw/song.info" becomes "song.info".
if(p!=data.Length)throw new FormatException("Trailing OSC bytes.");messages.Add(new(address[5..],args));}
static int ReadInt(ReadOnlySpan<byte> data,ref int offset){if(data.Length-offset<4)throw new FormatException("Truncated OSC integer.");int v=BinaryPrimitives.ReadInt32BigEndian(data[offset..]);offset+=4;return v;}
static long ReadLong(ReadOnlySpan<byte> data,ref int offset){if(data.Length-offset<8)throw new FormatException("Truncated OSC number.");long v=BinaryPrimitives.ReadInt64BigEndian(data[offset..]);offset+=8;return v;}
static readonly UTF8Encoding Utf8=new(false,true);
/// <summary>
/// The padded length includes the terminator and all padding must be zero: "abc" uses 4 bytes,
/// "abcd" uses 8.
/// </summary>
static string ReadString(ReadOnlySpan<byte> data,ref int offset){if(offset>=data.Length)throw new FormatException("Truncated OSC string.");int end=data[offset..].IndexOf((byte)0);if(end<0)throw new FormatException("Unterminated OSC string.");string value;try{value=Utf8.GetString(data.Slice(offset,end));}catch(DecoderFallbackException){throw new FormatException("Invalid OSC UTF-8.");}int next=(end+4)&~3;if(next>data.Length-offset||data.Slice(offset+end,next-end).ContainsAnyExcept((byte)0))throw new FormatException("Invalid OSC padding.");offset+=next;return value;}}
