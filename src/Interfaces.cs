/*
 * Declares the contract that the D3D9 renderer classes implement and that the example and tests
 * use. An IRenderer makes textures, fonts, effects and render targets, and holds drawing state
 * such as scaling, rotation, origin, handle, line width, current effect and render target. It
 * draws between Clear and Present. The resource interfaces all extend IDisposable. An effect lists
 * its techniques as objects and its parameters as names, and the enums carry Direct3D 9 pool,
 * usage and format numbers.
 */
using D3DXMath;
using System;
using System.Collections.Generic;
using System.Drawing;
namespace Rendering
{
    public interface IRenderer : IDisposable
    {
        void NotifyResize(Size size);
        void Reset();
        void Clear();
        void Present();
        IFont LoadFont(string fontfamily, float size, FontStyle style);
        /// <summary>
        /// With automidhandle the handle is half the image size, (50, 30) for a 100 x 60 file. The
        /// tests show such a file stored in 128 x 64, the next powers of two, reported as
        /// InternalSize.
        /// </summary>
        ITexture LoadTexture(string filename, bool automidhandle);
        ITexture LoadTexture(Type type, string filename, bool automidhandle);
        /// <summary>
        /// RenderTarget alone gives a render-target texture in the default pool and Scratch alone a
        /// dynamic one in system memory. Both together give a managed one with no usage.
        /// </summary>
        ITexture CreateTexture(int width, int height, eTextureFlags flags);
        ITexture CreateTexture(int width, int height, bool automidhandle);
        ITexture CreateTexture(Bitmap bmp, bool automidhandle);
        ITexture3D CreateTexture3D(int width, int height, int depth);
        IEffect LoadEffect(string filename);
        IRendertarget CreateRendertarget(int width, int height);
        void DrawRectangle(RectangleF rect);
        void DrawLine(PointF p1, PointF p2);
        void DrawLine(float x1, float y1, float x2, float y2);
        void DrawTexture(ITexture tex, float x, float y, float rotation, float sx, float sy);
        /// <summary>
        /// Uses the renderer's Rotation and Scaling and puts the texture's handle at (x, y) plus
        /// Origin.
        /// </summary>
        void DrawTexture(ITexture tex, float x, float y);
        IRendertarget Rendertarget { get; set; }
        IEffect Effect { get; set; }
        Color ClearColor { get; set; }
        bool DeviceValid { get; }
        Color Color { get; }
        float LineWidth { get; set; }
        SizeF Scaling { get; set; }
        float Rotation { get; set; }
        BlendMode Blending { get; }
        FilterMode Filter { get; }
        float Alpha { get; }
        PointF Origin { get; set; }
        PointF Handle { get; set; }
        /// <summary>
        /// Maps pixels to clip space with y pointing down: in an 800 x 600 view, (0, 0) goes to
        /// (-1, 1) and (800, 600) to (1, -1).
        /// </summary>
        Matrix4 WorldViewProjection { get; }
        Matrix4 WorldMatrix { get; }
        Matrix4 ViewMatrix { get; }
        Matrix4 ProjectionMatrix { get; }
    }

    public interface ITexture : IDisposable
    {
        Size Size { get; }
        Size InternalSize { get; }
        PointF Handle { get; set; }
        bool AutoMidHandle { set; }
        void UpdateContent(Bitmap bmp);
        void UpdateContent(IntPtr ptr, Size size, int stride);
    }

    public interface ITexture3D : IDisposable
    {
        void Reset();
        void Free();
        Size Size { get; }
        int Depth { get; }
    }

    public interface IFont : IDisposable
    {
        FontStyle Style { get; }
        int Height { get; }
        string FontFamily { get; }
        float Size { get; }
    }

    public interface IEffect : IDisposable
    {
        IEffectTechnique CurrentTechnique { get; set; }
        bool IsDisposed { get; }
        string Name { get; }
        EffectParameterCollection Parameters { get; }
        EffectTechniqueCollection Techniques { get; }
    }

    public interface IEffectTechnique
    {
        string Name { get; }
    }

    public interface IRendertarget : IDisposable
    {
        Size Size { get; }
        eTextureFormat Format { get; }
        ITexture Texture { get; }
    }

    /// <summary>
    /// Pairs a technique's name with its native D3DX handle, which IEffectTechnique does not
    /// expose.
    /// </summary>
    public unsafe class D3D9EffectTechnique : IEffectTechnique
    {
        string _name;
        sbyte* _handle;

        public D3D9EffectTechnique(string name, sbyte* handle)
        {
            _name = name;
            _handle = handle;
        }

        public virtual string Name
        {
            get { return _name; }
        }

        public sbyte* Handle
        {
            get { return _handle; }
        }
    }

    public class EffectTechniqueCollection : List<IEffectTechnique>
    {
    }

    /// <summary>
    /// The names of the effect's top-level parameters.
    /// </summary>
    public class EffectParameterCollection : List<string>
    {
    }

    public enum BlendMode { None }

    public enum FilterMode { None }

    [Flags]
    public enum eTextureFlags { None = 0, Scratch = 1, RenderTarget = 2 }

    // D3DPOOL values
    public enum eTexturePool { Default = 0, Managed = 1, SystemMemory = 2 }

    // D3DUSAGE values
    public enum eTextureUsage { None = 0, RenderTarget = 1, Dynamic = 0x200 }

    public enum eTextureFormat { A8R8G8B8 = 21 }
}
