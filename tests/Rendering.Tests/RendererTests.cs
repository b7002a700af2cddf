/*
 * Runs D3D9Renderer on the stub Direct3D 9 device and checks what reaches that device: back-buffer
 * size, clear colour, scene state, bound texture and render target, texture pool and usage, and
 * the vertices of the last draw. Each test gets a fresh window and renderer and disposes both, and
 * the tests run one at a time. D3D9Renderer.TEXTURE_LIST is static and so shared between tests.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rendering.Tests;

// Each test gets a 640 x 480 window with a renderer on it, and the stand-in's device.
public unsafe class RendererTests : IDisposable
{
    readonly Form _form = new Form { ClientSize = new Size(640, 480) };
    readonly D3D9Renderer _r;
    readonly IDirect3DDevice9* _device;

    public RendererTests()
    {
        _r = new D3D9Renderer(_form.Handle, _form.ClientSize);
        var tex = (D3D9Texture)_r.CreateTexture(1, 1, false);
        IDirect3DDevice9* device;
        // The device pointer is read from a throwaway 1 x 1 texture, which is disposed at once.
        tex.Internal->GetDevice(&device);
        _device = device;
        tex.Dispose();
    }

    public void Dispose()
    {
        _r.Dispose();
        _form.Dispose();
    }

    float[] Drawn(bool uv)
    {
        // Reads the first four vertices the device copied on the last DrawPrimitiveUP, each as x,
        // y and, with uv, also u, v.
        var v = (D3D9Renderer.Vertex*)_device->Vertices;
        return Enumerable.Range(0, 4).SelectMany(i => uv ? new[] { v[i].X, v[i].Y, v[i].U, v[i].V } : new[] { v[i].X, v[i].Y }).ToArray();
    }

    IEffect LoadEffect()
    {
        var path = Path.Combine(Path.GetTempPath(), "glow.fx");
        // Gives the techniques Plain, with one pass, and Twice, with two. The stub parser keeps
        // WorldViewProj, Tex and S as parameters and skips the PS function, because its head holds
        // a parenthesis and ends at a brace.
        File.WriteAllText(path, "float4x4 WorldViewProj : WORLDVIEWPROJECTION;\ntexture Tex; // the image\n"
            + "sampler S = sampler_state { Texture = <Tex>; };\nfloat4 PS(float2 uv : TEXCOORD0) : COLOR { return tex2D(S, uv); }\n"
            + "technique Plain { pass P0 { PixelShader = compile ps_2_0 PS(); } }\ntechnique Twice { pass P0 { } pass P1 { } }\n");
        return _r.LoadEffect(path);
    }

    [Fact]
    public void StartsOnTheWindowAndDisposes()
    {
        Assert.True(_r.DeviceValid);
        Assert.True(D3D9Renderer.CAPS_DYNAMICTEXTURES);
        Assert.Equal(new[] { 4096, 4096, 3, 3 }, new[] { D3D9Renderer.CAPS_MAX_TEXTURE_WIDTH, D3D9Renderer.CAPS_MAX_TEXTURE_HEIGHT, D3D9Renderer.CAPS_PIXEL_PS_VERSION, D3D9Renderer.CAPS_PIXEL_VS_VERSION });
        Assert.Equal(640u, _device->BackBuffer.Width);
        var tex = (D3D9Texture)_r.CreateTexture(8, 8, false);
        _r.Dispose();
        Assert.False(_r.DeviceValid);
        // Disposing the renderer empties the static texture list but leaves the texture's native
        // pointer set.
        Assert.Empty(D3D9Renderer.TEXTURE_LIST);
        Assert.True(tex.Internal != null);
        // A zero window handle makes CreateDevice fail, which surfaces as this exception.
        Assert.Equal("failed to create device.", Assert.Throws<Exception>(() => new D3D9Renderer(IntPtr.Zero, new Size(640, 480))).Message);
    }

    [Fact]
    public void ResizeResetsTheBackBufferAndProjection()
    {
        _r.NotifyResize(new Size(0, 300));
        // A zero width gives a 1 x 1 back buffer, height included, so the projection scales x by 2
        // and y by -2.
        Assert.Equal(new[] { 1u, 1u }, new[] { _device->BackBuffer.Width, _device->BackBuffer.Height });
        Assert.Equal(new[] { 2f, -2f }, new[] { _r.ProjectionMatrix.M[0], _r.WorldViewProjection.M[5] });
        _r.NotifyResize(new Size(800, 600));
        Assert.Equal(new[] { 800u, 600u }, new[] { _device->BackBuffer.Width, _device->BackBuffer.Height });
        var m = _r.WorldViewProjection.M;
        // Multiplies the row vector (800, 600, 0, 1) by the matrix. The last row alone sends (0,
        // 0) to (-1, 1), and (800, 600) lands on (1, -1).
        Assert.Equal(new[] { -1f, 1f, 1f, -1f }, new[] { m[12], m[13], 800 * m[0] + 600 * m[4] + m[12], 800 * m[1] + 600 * m[5] + m[13] });
    }

    [Fact]
    public void LoadsTexturesFromFilesAndResources()
    {
        var path = Path.GetTempFileName();
        using (var bmp = new Bitmap(100, 60))
        {
            bmp.SetPixel(0, 0, Color.Red);
            bmp.SetPixel(99, 59, Color.Blue);
            bmp.Save(path);
        }
        var tex = (D3D9Texture)_r.LoadTexture(path, true);
        Assert.Equal(new Size(100, 60), tex.Size);
        Assert.Equal(new Size(128, 64), tex.InternalSize);
        Assert.Equal(new PointF(50, 30), tex.Handle);
        _D3DLOCKED_RECT rect;
        tex.Internal->LockRect(0, &rect, null, 0);
        // Texels are ARGB ints in rows of 128, so pixel (99, 59) sits at index 59 * 128 + 99.
        Assert.Equal(new[] { Color.Red.ToArgb(), Color.Blue.ToArgb() }, new[] { ((int*)rect.pBits)[0], ((int*)rect.pBits)[59 * 128 + 99] });
        Assert.Equal("failed to load image.", Assert.Throws<Exception>(() => _r.LoadTexture(path + ".missing", true)).Message);
        Assert.Equal(new Size(4, 2), _r.LoadTexture(typeof(RendererTests), "small.png", false).Size);
    }

    [Fact]
    public void CreatesBlankTexturesByFlagsAndUpdatesTheirContent()
    {
        var target = (D3D9Texture)_r.CreateTexture(16, 16, eTextureFlags.RenderTarget);
        var scratch = (D3D9Texture)_r.CreateTexture(16, 16, eTextureFlags.Scratch);
        var other = (D3D9Texture)_r.CreateTexture(16, 16, eTextureFlags.Scratch | eTextureFlags.RenderTarget);
        Assert.Equal(new uint[] { 0, 1, 2, 0x200, 1, 0 }, new[] { target.Internal->Pool, target.Internal->Usage, scratch.Internal->Pool, scratch.Internal->Usage, other.Internal->Pool, other.Internal->Usage });

        var tex = (D3D9Texture)_r.CreateTexture(100, 60, true);
        // Content of another size resizes the texture: Size follows the bitmap, storage becomes 64
        // x 32, and the automatic handle moves to (20, 10).
        tex.UpdateContent(new Bitmap(40, 20));
        Assert.Equal(new Size(40, 20), tex.Size);
        Assert.Equal(new Size(64, 32), tex.InternalSize);
        Assert.Equal(new PointF(20, 10), tex.Handle);

        var rows = new uint[] { 1, 2, 9, 3, 4, 9 };
        // A 12-byte stride is three pixels per row, so each 9 is padding. The texture is now 2 x
        // 2, so its rows lie back to back as 1, 2, 3, 4.
        fixed (uint* p = rows) tex.UpdateContent((IntPtr)p, new Size(2, 2), 12);
        var pixels = (uint*)tex.Internal->Pixels;
        Assert.Equal(new uint[] { 1, 2, 3, 4 }, new[] { pixels[0], pixels[1], pixels[2], pixels[3] });

        tex.Dispose();
        Assert.DoesNotContain(tex, D3D9Renderer.TEXTURE_LIST);
        Assert.Equal("failed to create texture.", Assert.Throws<Exception>(() => _r.CreateTexture(5000, 8, false)).Message);
    }

    [Fact]
    public void Creates3DTextures()
    {
        var tex = _r.CreateTexture3D(16, 8, 4);
        Assert.Equal(new Size(16, 8), tex.Size);
        Assert.Equal(4, tex.Depth);
        Assert.Throws<Exception>(() => _r.CreateTexture3D(16, 8, 0));
    }

    [Fact]
    public void LoadsFontsAndMakesTheLiveOnesAgainOnReset()
    {
        var font = (D3D9Font)_r.LoadFont("Arial", 12, FontStyle.Bold);
        var gone = (D3D9Font)_r.LoadFont("Arial", 10, FontStyle.Regular);
        Assert.Equal(("Arial", 12f, FontStyle.Bold), (font.FontFamily, font.Size, font.Style));
        // Height equals the GDI font's height, and bold gives weight 700 while regular gives 400.
        using (var gdi = new Font("Arial", 12, FontStyle.Bold))
            Assert.Equal(new[] { gdi.Height, gdi.Height, 700 }, new[] { font.Height, font.Font->Desc.Height, (int)font.Font->Desc.Weight });
        Assert.Equal(400u, gone.Font->Desc.Weight);

        gone.Dispose();
        font.Font->OnLostDevice();
        // The live font was marked lost by hand and is no longer lost after the resize, while the
        // disposed font's pointer stays null.
        _r.NotifyResize(new Size(320, 200));
        Assert.False(font.Font->Lost);
        Assert.True(gone.Font == null);
    }

    [Fact]
    public void LoadsEffectsWithTheirTechniquesAndParameters()
    {
        var effect = LoadEffect();
        Assert.Equal("glow", effect.Name);
        Assert.Equal(new[] { "Plain", "Twice" }, effect.Techniques.Select(t => t.Name));
        Assert.Equal(new[] { "WorldViewProj", "Tex", "S" }, effect.Parameters);
        // A loaded effect starts on its first technique, and null is accepted as the current one.
        Assert.Same(effect.Techniques[0], effect.CurrentTechnique);
        effect.CurrentTechnique = effect.Techniques[1];
        Assert.Same(effect.Techniques[1], effect.CurrentTechnique);
        effect.CurrentTechnique = null;
        Assert.Null(effect.CurrentTechnique);
        effect.Dispose();
        Assert.True(effect.IsDisposed);
        Assert.Equal("failed to load effect.", Assert.Throws<Exception>(() => _r.LoadEffect("missing.fx")).Message);
    }

    [Fact]
    public void ClearsToTheClearColorAndPresents()
    {
        _r.ClearColor = Color.FromArgb(10, 20, 30);
        _r.Clear();
        // Packed as ARGB with full alpha: 10, 20, 30 become 0x0A, 0x14, 0x1E.
        Assert.Equal(0xFF0A141Eu, _device->ClearColor);
        // Clear also begins the scene, which Present ends.
        Assert.True(_device->InScene);
        _r.Present();
        Assert.False(_device->InScene);
        Assert.True(_r.DeviceValid);
    }

    [Fact]
    public void NothingIsDrawnOrCreatedOnceTheDeviceIsLost()
    {
        var tex = _r.CreateTexture(8, 8, false);
        _form.Dispose();
        // With the window gone, Present reports a lost device. From then on, draws never reach the
        // device and CreateTexture returns null instead of throwing.
        _r.Present();
        Assert.False(_r.DeviceValid);
        _r.DrawTexture(tex, 0, 0);
        _r.DrawLine(0, 0, 10, 10);
        Assert.Equal(0u, _device->DrawCount);
        Assert.Null(_r.CreateTexture(8, 8, false));
    }

    [Fact]
    public void DrawsTexturesMovedTurnedAndScaled()
    {
        var tex = _r.CreateTexture(100, 60, true);
        _r.Origin = new PointF(5, 5);
        _r.DrawTexture(tex, 200, 100, 90, 2, 1);
        Assert.True(_device->Texture == ((D3D9Texture)tex).Internal);
        // Origin (5, 5) puts the centre at (205, 105). The top-left corner (-50, -30) scales by
        // (2, 1) to (-100, -30) and turns 90 degrees to (30, -100), giving (235, 5); u and v reach
        // 100 / 128 and 60 / 64.
        Assert.Equal(new[] { 235, 5, 0, 0, 235, 205, 0.78125f, 0, 175, 205, 0.78125f, 0.9375f, 175, 5, 0, 0.9375f }, Drawn(true));
        _r.Rotation = 0;
        _r.Scaling = new SizeF(2, 2);
        _r.DrawTexture(tex, 0, 0);
        // With scaling 2 and origin 5, x runs from 5 + (0 - 50) * 2 = -95 to 105 and y from -55 to
        // 65.
        Assert.Equal(new[] { -95f, -55, 105, -55, 105, 65, -95, 65 }, Drawn(false));
    }

    [Fact]
    public void DrawsRectangleEdgesAsWideLines()
    {
        _r.DrawTexture(_r.CreateTexture(8, 8, false), 0, 0);
        _r.LineWidth = 3;
        _r.Origin = new PointF(5, 5);
        _r.Handle = new PointF(1, 2);
        // The rectangle shifts by Origin minus Handle to (14, 13). Each edge becomes a quad 3 wide
        // centred on it, so the left edge spans x from 12.5 to 15.5.
        _r.DrawRectangle(new RectangleF(10, 10, 40, 20));
        // One texture draw plus one quad per edge, and lines unbind the texture.
        Assert.Equal(5u, _device->DrawCount);
        Assert.True(_device->Texture == null);
        // The left edge, drawn last, from the bottom-left corner up.
        Assert.Equal(new[] { 15.5f, 33, 15.5f, 13, 12.5f, 13, 12.5f, 33 }, Drawn(false));
    }

    [Fact]
    public void DrawsThroughEachPassOfTheEffect()
    {
        var effect = LoadEffect();
        effect.CurrentTechnique = effect.Techniques[1];
        _r.Effect = effect;
        _r.DrawLine(0, 0, 10, 0);
        // Twice has two passes, so the line is drawn once per pass.
        Assert.Equal(2u, _device->DrawCount);
    }

    [Fact]
    public void DrawsToRendertargetsUntilTheDeviceIsReset()
    {
        var target = (D3D9Rendertarget)_r.CreateRendertarget(64, 32);
        Assert.Equal(new Size(64, 32), target.Size);
        Assert.Equal(eTextureFormat.A8R8G8B8, target.Format);
        Assert.Equal(new Size(64, 32), target.Texture.Size);
        _r.Rendertarget = target;
        Assert.True(_device->RenderTarget == target.InternalSurface);
        _r.Rendertarget = null;
        Assert.True(_device->RenderTarget == &_device->BackBuffer);
        _r.Rendertarget = target;
        // A resize drops the render target and puts the back buffer back.
        _r.NotifyResize(new Size(320, 200));
        Assert.Null(_r.Rendertarget);
        Assert.True(_device->RenderTarget == &_device->BackBuffer);
    }
}
