// Stand-in for Direct3D 9, D3DX 9 and the C runtime's delete, which can't run here. It is not the
// real thing and draws nothing: it keeps what it is handed in plain fields, owns texture memory,
// refuses what Direct3D 9 refuses, and reads an .fx file's techniques and parameters.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

public enum _D3DFORMAT : uint { A8R8G8B8 = 21 }

public struct _D3DCAPS9 { public uint Caps2, MaxTextureWidth, MaxTextureHeight, VertexShaderVersion, PixelShaderVersion; }

public unsafe struct _D3DPRESENT_PARAMETERS_ { public uint BackBufferWidth, BackBufferHeight, SwapEffect; public void* hDeviceWindow; public int Windowed; }

public unsafe struct _D3DLOCKED_RECT { public int Pitch; public void* pBits; }

public unsafe struct _D3DXFONT_DESCW { public int Height; public uint Weight; public int Italic; public fixed char FaceName[32]; }

public struct _D3DXEFFECT_DESC { public uint Parameters, Techniques; }

public unsafe struct _D3DXTECHNIQUE_DESC { public sbyte* Name; public uint Passes; }

public unsafe struct _D3DXPARAMETER_DESC { public sbyte* Name; }

public static unsafe class NativeMethods
{
    public const int D3DERR_INVALIDCALL = unchecked((int)0x8876086C);
    public const int D3DERR_DEVICELOST = unchecked((int)0x88760868);
    public const uint MaxTextureSize = 4096;

    internal static T* New<T>() where T : unmanaged
    {
        var p = (T*)Marshal.AllocHGlobal(sizeof(T));
        *p = default(T);
        return p;
    }

    public static void delete(void* p) { Marshal.FreeHGlobal((IntPtr)p); }

    /// <summary>
    /// Ignores sdkVersion and always succeeds, whereas Direct3DCreate9 returns null when the
    /// version does not match.
    /// </summary>
    public static IDirect3D9* Direct3DCreate9(uint sdkVersion) { return New<IDirect3D9>(); }

    public static int D3DXCreateFontIndirectW(IDirect3DDevice9* device, _D3DXFONT_DESCW* desc, ID3DXFont** font)
    {
        *font = New<ID3DXFont>();
        (*font)->Desc = *desc;
        return 0;
    }

    /// <summary>
    /// Compiles nothing and ignores defines, include and errors. It only scans the text for names,
    /// so shader errors that make D3DX fail go unnoticed here.
    /// </summary>
    public static int D3DXCreateEffectFromFileW(IDirect3DDevice9* device, char* file, void* defines, void* include, uint flags, void* pool, ID3DXEffect** effect, void* errors)
    {
        var path = new string(file);
        if (!File.Exists(path))
            return D3DERR_INVALIDCALL;
        var fx = new EffectText();
        var text = Regex.Replace(File.ReadAllText(path), @"//.*|/\*[\s\S]*?\*/", " ");
        string head = "";
        for (int i = 0, depth = 0, start = 0, open = 0; i < text.Length; i++)
        {
            if (text[i] == '{' && depth++ == 0)
            {
                head = text.Substring(start, i - start).Trim();
                open = i;
            }
            else if (text[i] == '}' && --depth == 0 || text[i] == ';' && depth == 0)
            {
                if (text[i] == ';')
                    head = text.Substring(start, i - start).Trim();
                var technique = Regex.Match(head, @"^technique\w*\s+(\w+)");
                if (text[i] == '}' && technique.Success)
                {
                    fx.Techniques.Add(Marshal.StringToHGlobalAnsi(technique.Groups[1].Value));
                    fx.Passes.Add((uint)Regex.Matches(text.Substring(open, i - open), @"\bpass\b").Count);
                }
                else if (head.Length > 0 && !head.StartsWith("struct") && (text[i] == ';' || head.IndexOf('(') < 0))
                    fx.Parameters.Add(Marshal.StringToHGlobalAnsi(Regex.Match(head.Split('=', ':', '<', '[')[0], @"\w+\s*$").Value.Trim()));
                head = "";
                start = i + 1;
            }
        }
        *effect = New<ID3DXEffect>();
        (*effect)->Data = GCHandle.ToIntPtr(GCHandle.Alloc(fx));
        return 0;
    }
}

public unsafe struct IDirect3D9
{
    public int GetDeviceCaps(uint adapter, uint deviceType, _D3DCAPS9* caps)
    {
        // Fixed caps for any adapter, where Direct3D reports those of the hardware.
        caps->Caps2 = 0x20000000; // D3DCAPS2_DYNAMICTEXTURES
        caps->MaxTextureWidth = caps->MaxTextureHeight = NativeMethods.MaxTextureSize;
        caps->VertexShaderVersion = 0xFFFE0300;
        caps->PixelShaderVersion = 0xFFFF0300;
        return 0;
    }

    public int CreateDevice(uint adapter, uint deviceType, void* focusWindow, uint flags, _D3DPRESENT_PARAMETERS_* pp, IDirect3DDevice9** device)
    {
        if (pp->hDeviceWindow == null && focusWindow == null)
            return NativeMethods.D3DERR_INVALIDCALL;
        *device = NativeMethods.New<IDirect3DDevice9>();
        return (*device)->Reset(pp);
    }

    /// <summary>
    /// Frees at once, as the texture, volume texture, font and effect Release methods here also do.
    /// A COM Release decrements the reference count and frees only at zero.
    /// </summary>
    public uint Release() { fixed (IDirect3D9* self = &this) NativeMethods.delete(self); return 0; }
}

public unsafe struct IDirect3DDevice9
{
    public void* Window;
    public IDirect3DSurface9 BackBuffer;
    public uint ClearColor;
    public bool InScene;
    public IDirect3DTexture9* Texture;
    public IDirect3DSurface9* RenderTarget;
    public uint DrawCount, VertexCount;
    public fixed byte Vertices[128];

    public int Reset(_D3DPRESENT_PARAMETERS_* pp)
    {
        Window = pp->hDeviceWindow;
        BackBuffer.Width = pp->BackBufferWidth;
        BackBuffer.Height = pp->BackBufferHeight;
        fixed (IDirect3DSurface9* backBuffer = &BackBuffer) RenderTarget = backBuffer;
        Texture = null;
        return 0;
    }

    public int Clear(uint count, void* rects, uint flags, uint color, float z, uint stencil) { ClearColor = color; return 0; }

    public int BeginScene() { InScene = true; return 0; }

    public int EndScene() { InScene = false; return 0; }

    public int Present(void* sourceRect, void* destRect, void* destWindow, void* dirtyRegion)
    {
        return Control.FromHandle((IntPtr)Window) == null ? NativeMethods.D3DERR_DEVICELOST : 0;
    }

    /// <summary>
    /// These three record nothing, while Direct3D changes the transform, render state and vertex
    /// format.
    /// </summary>
    public int SetTransform(uint state, float* matrix) { return 0; }

    public int SetRenderState(uint state, uint value) { return 0; }

    public int SetFVF(uint fvf) { return 0; }

    // Only stage 0 is kept.
    public int SetTexture(uint stage, IDirect3DTexture9* texture) { Texture = texture; return 0; }

    public int GetRenderTarget(uint index, IDirect3DSurface9** surface) { *surface = RenderTarget; return 0; }

    public int SetRenderTarget(uint index, IDirect3DSurface9* surface)
    {
        if (surface == null)
            return NativeMethods.D3DERR_INVALIDCALL;
        RenderTarget = surface;
        return 0;
    }

    // Keeps the vertices of the last draw of a triangle fan.
    public int DrawPrimitiveUP(uint type, uint primitiveCount, void* vertices, uint stride)
    {
        // Counts vertices as for a fan or strip whatever type says. MemoryCopy throws past 128
        // bytes, a limit Direct3D does not have.
        VertexCount = primitiveCount + 2;
        fixed (byte* v = Vertices) Buffer.MemoryCopy(vertices, v, 128, VertexCount * stride);
        DrawCount++;
        return 0;
    }

    public int CreateTexture(uint width, uint height, uint levels, uint usage, _D3DFORMAT format, uint pool, IDirect3DTexture9** texture, void* shared)
    {
        // D3DUSAGE_RENDERTARGET only in D3DPOOL_DEFAULT, D3DUSAGE_DYNAMIC never in D3DPOOL_MANAGED.
        if (width == 0 || height == 0 || width > NativeMethods.MaxTextureSize || height > NativeMethods.MaxTextureSize
            || (usage & 1) != 0 && pool != 0 || (usage & 0x200) != 0 && pool == 1)
            return NativeMethods.D3DERR_INVALIDCALL;
        var t = *texture = NativeMethods.New<IDirect3DTexture9>();
        t->Usage = usage;
        t->Pool = pool;
        t->Surface.Width = width;
        t->Surface.Height = height;
        // Makes one level at 4 bytes per pixel whatever levels and format ask for; Direct3D builds
        // a whole mipmap chain when levels is 0.
        t->Pixels = (byte*)Marshal.AllocHGlobal((int)(width * height * 4));
        fixed (IDirect3DDevice9* self = &this) t->Device = self;
        return 0;
    }

    public int CreateVolumeTexture(uint width, uint height, uint depth, uint levels, uint usage, _D3DFORMAT format, uint pool, IDirect3DVolumeTexture9** texture, void* shared)
    {
        if (width == 0 || height == 0 || depth == 0)
            return NativeMethods.D3DERR_INVALIDCALL;
        *texture = NativeMethods.New<IDirect3DVolumeTexture9>();
        (*texture)->Width = width;
        (*texture)->Height = height;
        (*texture)->Depth = depth;
        return 0;
    }

    public uint Release() { fixed (IDirect3DDevice9* self = &this) NativeMethods.delete(self); return 0; }
}

// A texture's level-0 surface, or the back buffer; its owner frees it.
public struct IDirect3DSurface9
{
    public uint Width, Height;

    public uint Release() { return 0; }
}

public unsafe struct IDirect3DTexture9
{
    public uint Usage, Pool;
    public IDirect3DSurface9 Surface;
    public byte* Pixels;
    public IDirect3DDevice9* Device;

    /// <summary>
    /// Locks any texture, though Direct3D refuses to lock a default-pool texture that is not
    /// dynamic.
    /// </summary>
    public int LockRect(uint level, _D3DLOCKED_RECT* rect, void* area, uint flags)
    {
        rect->Pitch = (int)Surface.Width * 4;
        rect->pBits = Pixels;
        return 0;
    }

    public int UnlockRect(uint level) { return 0; }

    public int GetSurfaceLevel(uint level, IDirect3DSurface9** surface)
    {
        fixed (IDirect3DSurface9* s = &Surface) *surface = s;
        return 0;
    }

    public int GetDevice(IDirect3DDevice9** device) { *device = Device; return 0; }

    public uint Release()
    {
        NativeMethods.delete(Pixels);
        fixed (IDirect3DTexture9* self = &this) NativeMethods.delete(self);
        return 0;
    }
}

public unsafe struct IDirect3DVolumeTexture9
{
    public uint Width, Height, Depth;

    public uint Release() { fixed (IDirect3DVolumeTexture9* self = &this) NativeMethods.delete(self); return 0; }
}

public unsafe struct ID3DXFont
{
    public _D3DXFONT_DESCW Desc;
    public bool Lost;

    public int GetDescW(_D3DXFONT_DESCW* desc) { *desc = Desc; return 0; }

    public int OnLostDevice() { Lost = true; return 0; }

    public uint Release() { fixed (ID3DXFont* self = &this) NativeMethods.delete(self); return 0; }
}

// What D3DXCreateEffectFromFileW read from the .fx text: names as ANSI strings.
class EffectText
{
    public List<IntPtr> Techniques = new List<IntPtr>(), Parameters = new List<IntPtr>();
    public List<uint> Passes = new List<uint>();
}

// D3DX handles here are indexes plus one.
public unsafe struct ID3DXEffect
{
    public IntPtr Data;
    public uint Technique;

    EffectText Text { get { return (EffectText)GCHandle.FromIntPtr(Data).Target; } }

    public int GetDesc(_D3DXEFFECT_DESC* desc)
    {
        desc->Techniques = (uint)Text.Techniques.Count;
        desc->Parameters = (uint)Text.Parameters.Count;
        return 0;
    }

    /// <summary>
    /// No range check here; D3DX returns null for an index past the last technique.
    /// </summary>
    public sbyte* GetTechnique(uint index) { return (sbyte*)(index + 1); }

    public int GetTechniqueDesc(sbyte* technique, _D3DXTECHNIQUE_DESC* desc)
    {
        desc->Name = (sbyte*)Text.Techniques[(int)technique - 1];
        desc->Passes = Text.Passes[(int)technique - 1];
        return 0;
    }

    public sbyte* GetParameter(sbyte* parent, uint index) { return (sbyte*)(index + 1); }

    public int GetParameterDesc(sbyte* parameter, _D3DXPARAMETER_DESC* desc)
    {
        desc->Name = (sbyte*)Text.Parameters[(int)parameter - 1];
        return 0;
    }

    public int SetTechnique(sbyte* technique) { Technique = (uint)technique - 1; return 0; }

    public int Begin(uint* passes, uint flags) { *passes = Text.Passes[(int)Technique]; return 0; }

    public int BeginPass(uint pass) { return 0; }

    public int EndPass() { return 0; }

    public int End() { return 0; }

    public int OnLostDevice() { return 0; }

    public int OnResetDevice() { return 0; }

    public uint Release()
    {
        var handle = GCHandle.FromIntPtr(Data);
        foreach (var name in Text.Techniques) Marshal.FreeHGlobal(name);
        foreach (var name in Text.Parameters) Marshal.FreeHGlobal(name);
        handle.Free();
        fixed (ID3DXEffect* self = &this) NativeMethods.delete(self);
        return 0;
    }
}
