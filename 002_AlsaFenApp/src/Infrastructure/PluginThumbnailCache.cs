using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System.Runtime.InteropServices;

namespace AlsaFen.App.Infrastructure;

/// <summary>
/// Caches bitmaps per (track, device, type) for one project generation; every lookup from another
/// generation misses.
/// </summary>
public sealed class PluginThumbnailCache : IDisposable
{
    const int Capacity=64;
    long _generation=-1;
    readonly Dictionary<(ulong Track,ulong Device,string Type),Bitmap> _images=new();
    readonly List<(ulong Track,ulong Device,string Type)> _order=new();
    public Bitmap? Get(long generation,ulong track,ulong device,string type)=>generation==_generation?_images.GetValueOrDefault((track,device,type)):null;
    /// <summary>
    /// A new generation disposes every cached bitmap before switching, so bitmaps from the old
    /// project are never handed out.
    /// </summary>
    public void ResetGeneration(long generation){if(_generation!=generation){Dispose();_generation=generation;}}
    public void Dispose(){foreach(var image in _images.Values)image.Dispose();_images.Clear();_order.Clear();}
    internal static bool HasDetail(Bitmap image)
    {
        using var buffer=new WriteableBitmap(image.PixelSize,new Vector(96,96),Avalonia.Platform.PixelFormat.Bgra8888,AlphaFormat.Premul);
        using var frame=buffer.Lock();
        image.CopyPixels(frame);
        byte[]pixels=new byte[frame.RowBytes*frame.Size.Height];
        Marshal.Copy(frame.Address,pixels,0,pixels.Length);
        for(int y=0;y<frame.Size.Height;y++)
            for(int x=0;x<frame.Size.Width;x++)
            {
                int p=y*frame.RowBytes+x*4;
                // Each channel is compared with the first pixel; any difference above 8 marks the
                // image as having detail, so a flat single-colour image reports false.
                for(int c=0;c<4;c++)if(Math.Abs(pixels[p+c]-pixels[c])>8)return true;
            }
        return false;
    }
}
