/*
 * Keeps decoded editor pictures for each track, device and type key, valid for a single generation
 * number. Store decodes the PNG, refuses blank or undecodable pictures, replaces any earlier
 * picture under the same key and drops the oldest once more than 64 are held. Get returns a
 * picture only when its generation matches the current one. ResetGeneration disposes every bitmap
 * whenever the generation changes, and until it is first called only generation -1 matches.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System.Runtime.InteropServices;

namespace AlsaFen.App.Infrastructure;

public sealed class PluginThumbnailCache : IDisposable
{
    const int Capacity=64;
    long _generation=-1;
    readonly Dictionary<(ulong Track,ulong Device,string Type),Bitmap> _images=new();
    readonly List<(ulong Track,ulong Device,string Type)> _order=new();
    public Bitmap? Get(long generation,ulong track,ulong device,string type)=>generation==_generation?_images.GetValueOrDefault((track,device,type)):null;
    /// <summary>
    /// Keeps a device's editor picture (PNG) for this generation; a picture without detail (a blank
    /// window) or of another generation is refused. The oldest picture goes past the capacity.
    /// </summary>
    public bool Store(long generation,ulong track,ulong device,string type,byte[] png)
    {
        if(generation!=_generation)return false;
        Bitmap image;
        try{using var stream=new MemoryStream(png);image=new Bitmap(stream);}
        catch(Exception ex) when(ex is ArgumentException or InvalidOperationException or IOException){return false;}
        if(!HasDetail(image)){image.Dispose();return false;}
        var key=(track,device,type);
        // A key stored again is moved to the end of the order, so eviction follows the time of the
        // last store; Get does not reorder.
        if(_images.Remove(key,out var old)){old.Dispose();_order.Remove(key);}
        _images[key]=image;_order.Add(key);
        // The loop evicts from the front of the order list: storing a 65th distinct key disposes
        // the earliest stored picture.
        while(_order.Count>Capacity){var oldest=_order[0];_order.RemoveAt(0);if(_images.Remove(oldest,out var gone))gone.Dispose();}
        return true;
    }
    /// <summary>
    /// Dispose is reused here to clear the cache, and the instance stays usable afterwards.
    /// </summary>
    public void ResetGeneration(long generation){if(_generation!=generation){Dispose();_generation=generation;}}
    public void Dispose(){foreach(var image in _images.Values)image.Dispose();_images.Clear();_order.Clear();}
    internal static bool HasDetail(Bitmap image)
    {
        // Copying into a Bgra8888 buffer gives every pixel exactly four bytes, whatever the source
        // format.
        using var buffer=new WriteableBitmap(image.PixelSize,new Vector(96,96),Avalonia.Platform.PixelFormat.Bgra8888,AlphaFormat.Premul);
        using var frame=buffer.Lock();
        image.CopyPixels(frame);
        byte[]pixels=new byte[frame.RowBytes*frame.Size.Height];
        Marshal.Copy(frame.Address,pixels,0,pixels.Length);
        for(int y=0;y<frame.Size.Height;y++)
            for(int x=0;x<frame.Size.Width;x++)
            {
                int p=y*frame.RowBytes+x*4;
                // Each channel is compared with the first pixel's channel, so a picture in one
                // flat colour, or one whose bytes never differ by more than 8, counts as blank.
                // Row padding past the width is never read.
                for(int c=0;c<4;c++)if(Math.Abs(pixels[p+c]-pixels[c])>8)return true;
            }
        return false;
    }
}
