/*
 * Builds a QR symbol for byte-mode data and renders it as SVG. Encode picks the smallest version
 * up to 10 that fits and builds the bit stream and padding. It then adds Reed-Solomon blocks from
 * the LevelM table, draws the fixed patterns and places the codewords. Finally it tries all eight
 * masks and keeps the one with the lowest penalty. _function marks the fixed modules, so they must
 * be drawn before the codewords are placed and are never touched by masking.
 */
using System;
using System.Collections.Generic;
using System.Text;
namespace AlsaFen.Core.External;
#pragma warning disable IDE0011
public sealed class QrCode
{
    /// <summary>
    /// Each entry gives ECC bytes per block, the number of short blocks, the data bytes per short
    /// block, and the number of blocks that hold one extra data byte. Index 0 is unused.
    /// </summary>
    static readonly (int Ecc,int Blocks,int Data,int Extra)[] LevelM={default,(10,1,16,0),(16,1,28,0),(26,1,44,0),(18,2,32,0),(24,2,43,0),(16,4,27,0),(18,4,31,0),(22,2,38,2),(22,3,36,2),(26,4,43,1)};
    static readonly int[][] Alignment=[[],[],[6,18],[6,22],[6,26],[6,30],[6,34],[6,22,38],[6,24,42],[6,26,46],[6,28,50]];
    public const int MaxVersion=10;
    public int Version{get;}public int Size{get;}public int Mask{get;private set;}
    readonly bool[,] _modules,_function;
    public bool this[int x,int y]=>_modules[y,x];
    QrCode(int version){Version=version;Size=17+4*version;_modules=new bool[Size,Size];_function=new bool[Size,Size];}
    /// <summary>
    /// For example, version 8 gives 2*38+2*39 = 154 data bytes and version 1 gives 16.
    /// </summary>
    public static int DataCodewords(int version){var v=LevelM[version];return v.Blocks*v.Data+v.Extra*(v.Data+1);}
    public static QrCode Encode(string text) => Encode(Encoding.UTF8.GetBytes(text));
    public static QrCode Encode(byte[] data)
    {
        // The length check counts 4 mode bits, the count field and 8 bits per byte. Ten bytes need
        // 4+8+80 = 92 bits, which fits the 128 bits of version 1.
        int version=1;while(4+(CountBits(version))+(data.Length*8)>DataCodewords(version)*8){if(++version>MaxVersion)throw new ArgumentException("Text is too long for the QR code.");}
        var bits=new List<bool>();
        void Append(int value,int count){for(int i=count-1;i>=0;--i)bits.Add(((value>>i)&1)!=0);}
        Append(4,4);Append(data.Length,CountBits(version));foreach(var x in data)Append(x,8);
        // This adds up to four terminator bits, then zero bits up to a byte boundary.
        int capacity=DataCodewords(version)*8;Append(0,Math.Min(4,capacity-bits.Count));Append(0,(8-bits.Count%8)%8);
        // XOR with 253 alternates the padding bytes between 236 and 17.
        for(int pad=236;bits.Count<capacity;pad^=253)Append(pad,8);
        var bytes=new byte[bits.Count/8];for(int i=0;i<bits.Count;++i)if(bits[i])bytes[i>>3]|=(byte)(0x80>>(i&7));
        var qr=new QrCode(version);qr.DrawFunctionPatterns();qr.DrawCodewords(AddErrorCorrection(version,bytes));
        int bestMask=-1,bestPenalty=int.MaxValue;
        // ApplyMask is a toggle, so the second call undoes the trial mask. The next DrawFormatBits
        // overwrites the format bits.
        for(int mask=0;mask<8;++mask){qr.ApplyMask(mask);qr.DrawFormatBits(mask);var p=qr.Penalty();if(p<bestPenalty){bestMask=mask;bestPenalty=p;}qr.ApplyMask(mask);}
        qr.Mask=bestMask;qr.ApplyMask(bestMask);qr.DrawFormatBits(bestMask);return qr;
    }
    static int CountBits(int version)=>version>=MaxVersion?16:8;
    internal static byte[] AddErrorCorrection(int version,byte[] data)
    {
        var level=LevelM[version];var divisor=Divisor(level.Ecc);var blocks=new List<(byte[] Data,byte[] Ecc)>();int offset=0;
        // The short blocks come first, then the Extra blocks that are one byte longer. The input
        // must hold exactly DataCodewords(version) bytes.
        for(int i=0;i<level.Blocks+level.Extra;++i){int length=level.Data+(i<level.Blocks?0:1);var d=data.AsSpan(offset,length).ToArray();offset+=length;blocks.Add((d,Remainder(d,divisor)));}
        var result=new List<byte>();
        // i runs up to Data inclusive so the extra last byte of the long blocks is included, while
        // short blocks are skipped at that index.
        for(int i=0;i<=level.Data;++i)foreach(var block in blocks)if(i<block.Data.Length)result.Add(block.Data[i]);
        for(int i=0;i<level.Ecc;++i)foreach(var block in blocks)result.Add(block.Ecc[i]);
        return [.. result];
    }
    /// <summary>
    /// This multiplies in GF(2^8) bit by bit, reducing each time the top bit shifts out of the
    /// byte.
    /// </summary>
    internal static int Multiply(int a,int b){int result=0;for(int i=7;i>=0;--i){result=(result<<1)^((result>>7)*0x11D);result^=((b>>i)&1)*a;}return result&0xFF;}
    internal static byte[] Divisor(int degree){var result=new byte[degree];result[degree-1]=1;int root=1;for(int i=0;i<degree;++i){for(int j=0;j<degree;++j){result[j]=(byte)Multiply(result[j],root);if(j+1<degree)result[j]^=result[j+1];}root=Multiply(root,2);}return result;}
    internal static byte[] Remainder(byte[] data,byte[] divisor){var result=new byte[divisor.Length];foreach(var b in data){int factor=b^result[0];Array.Copy(result,1,result,0,result.Length-1);result[^1]=0;for(int i=0;i<result.Length;++i)result[i]^=(byte)Multiply(divisor[i],factor);}return result;}
    void Set(int x,int y,bool dark){_modules[y,x]=dark;_function[y,x]=true;}
    void DrawFunctionPatterns()
    {
        for(int i=0;i<Size;++i){Set(6,i,i%2==0);Set(i,6,i%2==0);}
        DrawFinder(3,3);DrawFinder(Size-4,3);DrawFinder(3,Size-4);
        // It skips the alignment positions that would overlap the three finder corners.
        var positions=Alignment[Version];foreach(int y in positions)foreach(int x in positions){int last=positions.Length-1;if((x==6&&y==6)||(x==6&&y==positions[last])||(x==positions[last]&&y==6))continue;for(int dy=-2;dy<=2;++dy)for(int dx=-2;dx<=2;++dx)Set(x+dx,y+dy,Math.Max(Math.Abs(dx),Math.Abs(dy))!=1);}
        DrawFormatBits(0);DrawVersion();
    }
    void DrawFinder(int cx,int cy)
    {for(int dy=-4;dy<=4;++dy)for(int dx=-4;dx<=4;++dx){int x=cx+dx,y=cy+dy;if(x<0||y<0||x>=Size||y>=Size)continue;int d=Math.Max(Math.Abs(dx),Math.Abs(dy));Set(x,y,d!=2&&d!=4);}}
    internal static int FormatBits(int mask)
    {
        // This computes a 10-bit remainder of the 5-bit data, which is appended and XORed with a
        // constant.
        int data=(0b00<<3)|mask;int rem=data;for(int i=0;i<10;++i)rem=(rem<<1)^((rem>>9)*0x537);
        return ((data<<10)|rem)^0x5412;
    }
    void DrawFormatBits(int mask)
    {
        int bits=FormatBits(mask);bool Bit(int i)=>((bits>>i)&1)!=0;
        for(int i=0;i<=5;++i)Set(8,i,Bit(i));Set(8,7,Bit(6));Set(8,8,Bit(7));Set(7,8,Bit(8));for(int i=9;i<15;++i)Set(14-i,8,Bit(i));
        // The module at (8, Size-8) is always dark.
        for(int i=0;i<8;++i)Set(Size-1-i,8,Bit(i));for(int i=8;i<15;++i)Set(8,Size-15+i,Bit(i));Set(8,Size-8,true);
    }
    void DrawVersion()
    {
        if(Version<7)return;int rem=Version;for(int i=0;i<12;++i)rem=(rem<<1)^((rem>>11)*0x1F25);int bits=(Version<<12)|rem;
        for(int i=0;i<18;++i){bool bit=((bits>>i)&1)!=0;int a=Size-11+i%3,b=i/3;Set(a,b,bit);Set(b,a,bit);}
    }
    void DrawCodewords(byte[] data)
    {
        int index=0;
        // The codewords are placed in two-column strips from the right, and column 6 is skipped.
        // Strips alternate direction, so right=20 goes upward and right=18 goes downward. Function
        // modules are skipped, and the remaining modules are left light once the data runs out.
        for(int right=Size-1;right>=1;right-=2){if(right==6)right=5;for(int vert=0;vert<Size;++vert)for(int j=0;j<2;++j){int x=right-j;bool upward=((right+1)&2)==0;int y=upward?Size-1-vert:vert;if(_function[y,x]||index>=data.Length*8)continue;_modules[y,x]=((data[index>>3]>>(7-(index&7)))&1)!=0;index++;}}
    }
    internal static bool MaskBit(int mask,int x,int y) => mask switch
    {
        0=>(x+y)%2==0,1=>y%2==0,2=>x%3==0,3=>(x+y)%3==0,4=>(x/3+y/2)%2==0,5=>(x*y%2+x*y%3)==0,6=>(x*y%2+x*y%3)%2==0,_=>((x+y)%2+x*y%3)%2==0,
    };
    void ApplyMask(int mask){for(int y=0;y<Size;++y)for(int x=0;x<Size;++x)if(!_function[y,x]&&MaskBit(mask,x,y))_modules[y,x]=!_modules[y,x];}
    int Penalty()
    {
        int penalty=0;
        for(int direction=0;direction<2;++direction)for(int line=0;line<Size;++line){int run=0;bool last=false;var bits=new bool[Size];bool Light(int from,int to){for(int i=from;i<to;++i)if(i>=0&&i<Size&&bits[i])return false;return true;}
            // A run of five or more same-colour modules adds run-2, so a run of 5 adds 3.
            for(int i=0;i<Size;++i){bool dark=direction==0?_modules[line,i]:_modules[i,line];bits[i]=dark;if(i>0&&dark==last)run++;else{if(run>=5)penalty+=run-2;run=1;last=dark;}}if(run>=5)penalty+=run-2;
            // A 1:1:3:1:1 pattern with four light modules on either side adds 40. Positions
            // outside the symbol count as light.
            for(int i=0;i+7<=Size;++i)if(bits[i]&&!bits[i+1]&&bits[i+2]&&bits[i+3]&&bits[i+4]&&!bits[i+5]&&bits[i+6])if(Light(i-4,i)||Light(i+7,i+11))penalty+=40;
        }
        for(int y=0;y+1<Size;++y)for(int x=0;x+1<Size;++x){bool c=_modules[y,x];if(c==_modules[y,x+1]&&c==_modules[y+1,x]&&c==_modules[y+1,x+1])penalty+=3;}
        // The score counts 5% steps away from half dark, rounded up, minus one. For example, 260
        // of 441 modules dark gives (790+440)/441-1 = 1, which adds 10.
        int darkCount=0;foreach(bool b in _modules)if(b)darkCount++;int total=Size*Size;int percent=(Math.Abs(darkCount*20-total*10)+total-1)/total-1;penalty+=Math.Max(0,percent)*10;return penalty;
    }
    public string ToSvg(int border=4)
    {
        // Each dark module becomes a 1x1 square offset by the border, drawn over a white
        // background.
        int view=Size+border*2;var path=new StringBuilder();for(int y=0;y<Size;++y)for(int x=0;x<Size;++x)if(this[x,y])path.Append($"M{x+border},{y+border}h1v1h-1z");
        return $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {view} {view}\" shape-rendering=\"crispEdges\">"+$"<rect width=\"100%\" height=\"100%\" fill=\"#fff\"/><path d=\"{path}\" fill=\"#000\"/></svg>";
    }
}
#pragma warning restore IDE0011
