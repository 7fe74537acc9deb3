/*
 * Lists this machine's usable addresses, with the interface names, so a phone on the same network
 * can open the remote page. Each address gets a score: hotspot IPv4 ranks first, then private
 * ranges, other IPv4 and IPv6, and link-local last. The list is sorted by score, then by interface
 * name, and duplicate addresses are dropped. The URL helpers build page and pairing links from a
 * chosen address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
namespace AlsaFen.Core.External;
#pragma warning disable IDE0011
public sealed record RemoteAddress(string Address,string Interface)
{
    /// <summary>
    /// IPv6 literals need brackets in a URL, and they are detected by the presence of a colon.
    /// </summary>
    public string HostForUrl=>Address.Contains(':')?$"[{Address}]":Address;
    public string? Hotspot=>Address switch
    {
        var a when a.StartsWith("172.20.10.",StringComparison.Ordinal)=>"iPhone hotspot",
        var a when a.StartsWith("192.168.43.",StringComparison.Ordinal)=>"Android hotspot",
        var a when a.StartsWith("192.168.42.",StringComparison.Ordinal)=>"Android USB tethering",
        var a when a.StartsWith("192.168.44.",StringComparison.Ordinal)=>"Android Bluetooth tethering",
        _=>null,
    };
    public bool IsPersonalHotspot=>Hotspot is not null;
    public override string ToString()=>$"{Address} ({Interface}{(Hotspot is null?"":", "+Hotspot)})";
}
public static class RemoteAddresses
{
    public static IReadOnlyList<RemoteAddress> List(bool ipv6=false)
    {
        var found=new List<(RemoteAddress Address,int Score)>();
        try{
            foreach(var iface in NetworkInterface.GetAllNetworkInterfaces()){
                if(iface.OperationalStatus!=OperationalStatus.Up||iface.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)continue;
                foreach(var unicast in iface.GetIPProperties().UnicastAddresses){
                    var ip=unicast.Address;
                    if(IPAddress.IsLoopback(ip))continue;
                    if(ip.AddressFamily==AddressFamily.InterNetwork){
                        var a=new RemoteAddress(ip.ToString(),iface.Name);
                        // A personal hotspot scores -1, so it comes before 192.168 addresses.
                        found.Add((a,a.IsPersonalHotspot?-1:Rank(ip)));
                    }else if(ipv6&&ip.AddressFamily==AddressFamily.InterNetworkV6&&!ip.IsIPv6LinkLocal&&!ip.IsIPv6Multicast){
                        // IPv6 is included only on request, with link-local and multicast
                        // excluded.
                        found.Add((new(ip.ToString(),iface.Name),5));
                    }
                }
            }
        }catch(NetworkInformationException){}
        // DistinctBy keeps the first, lowest-scored entry for each address.
        return found.OrderBy(r=>r.Score).ThenBy(r=>r.Address.Interface,StringComparer.Ordinal).Select(r=>r.Address).DistinctBy(a=>a.Address).ToArray();
    }
    static int Rank(IPAddress ip){var b=ip.GetAddressBytes();
        if(b[0]==192&&b[1]==168)return 0;
        if(b[0]==10)return 1;
        if(b[0]==172&&b[1] is >=16 and <=31)return 2;
        // IPv4 link-local scores 9 and sorts after IPv6, which scores 5.
        if(b[0]==169&&b[1]==254)return 9;
        return 4;
    }
    /// <summary>
    /// The pairing code sits in the URL fragment, which browsers do not send in the HTTP request.
    /// </summary>
    public static string PairingUrl(RemoteAddress address,int port,bool tls,string code)=>$"{(tls?"https":"http")}://{address.HostForUrl}:{port}/remote/#pair={code}";
    public static string PageUrl(RemoteAddress address,int port,bool tls)=>$"{(tls?"https":"http")}://{address.HostForUrl}:{port}/remote/";
}
#pragma warning restore IDE0011
