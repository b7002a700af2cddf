using D3DXMath;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
namespace Rendering
{
    public partial class D3D9Renderer : IRenderer
    {
        unsafe _D3DPRESENT_PARAMETERS_* _pd3dpp = null;
        unsafe IDirect3D9* _pd3d9 = null;

        IEffect _currentEffect = null;

        /// <summary>
        /// Are dynamic textures supported?
        /// </summary>
        public static bool CAPS_DYNAMICTEXTURES = false;
        /// <summary>
        /// Maximum texture width
        /// </summary>
        public static int CAPS_MAX_TEXTURE_WIDTH = 0;
        /// <summary>
        /// Maximum texture height
        /// </summary>
        public static int CAPS_MAX_TEXTURE_HEIGHT = 0;
        /// <summary>
        /// Supported pixel shader version
        /// </summary>
        public static int CAPS_PIXEL_PS_VERSION = 0;
        /// <summary>
        /// Supported vertex shader version
        /// </summary>
        public static int CAPS_PIXEL_VS_VERSION = 0;

        D3DXMath.Matrix4 _viewMatrix = null;
        D3DXMath.Matrix4 _modelMatrix = null;
        D3DXMath.Matrix4 _projMatrix = null;

        D3DXMath.Matrix4 _worldViewProj = null;

        unsafe IDirect3DDevice9* _pDevice = null;

        bool _deviceValid = false;

        ITexture _lastTexture = null;

        float _scaleX = 1.0f;
        float _scaleY = 1.0f;
        float _scale = 1.0f;

        float _rotation = 0.0f;

        float _ix = 0.0f;
        float _iy = 0.0f;
        float _jx = 0.0f;
        float _jy = 0.0f;

        float _originX = 0;
        float _originY = 0;

        float _handleX = 0;
        float _handleY = 0;

        Color _color = Color.White;
        float _alpha = 1.0f;
       
        uint _d3dColor = 0xFFFFFFFF;

        BlendMode _blend = BlendMode.None;
        FilterMode _filter = FilterMode.None;

        uint _clsColor = 0x00000000;
        Color _clearColor = Color.Black;

        float _lineWidth = 1.0f;

        /// <summary>
        /// Static, so every renderer shares it. Disposing any instance empties it for all of them.
        /// </summary>
        public static List<ITexture> TEXTURE_LIST;

        List<IFont> _fontList = null;
        List<IEffect> _effectList = null;

        /// <summary>
        /// Empties the tracking lists without disposing the items in them, then runs Finalizing.
        /// </summary>
        void Disposing()
        {
            if (TEXTURE_LIST != null && TEXTURE_LIST.Count > 0)
                TEXTURE_LIST.Clear();

            var fonts = _fontList;
            if (fonts != null && fonts.Count > 0)
                _fontList.Clear();
            
            var effects = _effectList;
            if (effects != null && effects.Count > 0)
                _effectList.Clear();

            Finalizing();
        }

        public virtual unsafe void NotifyResize(Size size)
        {
            if (_pDevice != null)
            {
                // If either side is zero, both become 1, so the back buffer never gets a zero
                // dimension.
                if (size.Width == 0 || size.Height == 0)
                    size = new Size(1, 1);

                _pd3dpp->BackBufferWidth = (uint)size.Width;
                _pd3dpp->BackBufferHeight = (uint)size.Height;

                // The new back buffer size takes effect only through this Reset. Without a device
                // the whole resize is skipped.
                this.Reset();
            }
        }

        public virtual unsafe IFont LoadFont(string fontfamily, float size, FontStyle style)
        {
            var font = new D3D9Font(_pDevice, fontfamily, size, style);

            _fontList.Add(font);

            return font;
        }

        public virtual ITexture LoadTexture(string filename, [MarshalAs(UnmanagedType.U1)] bool automidhandle)
        {
            Bitmap bmp = null;

            try
            {
                bmp = new Bitmap(filename);
            }
            catch (Exception)
            {
                // Any load failure is replaced by a plain Exception with this message, and the
                // original exception is dropped.
                throw new Exception("failed to load image.");
            }

            return CreateTexture(bmp, automidhandle);
        }

        public virtual ITexture LoadTexture(Type type, string filename, [MarshalAs(UnmanagedType.U1)]bool automidhandle)
        {
            Bitmap bmp = null;

            try
            {
                bmp = new Bitmap(type, filename);
            }
            catch (Exception)
            {
                throw new Exception("failed to load image.");
            }

            return CreateTexture(bmp, automidhandle);
        }

        public virtual unsafe ITexture CreateTexture(int width, int height, eTextureFlags flags)
        {
            // Returns null instead of throwing while the device is not valid, so callers must
            // check the result.
            if (!_deviceValid)
                return null;

            var _tex = new D3D9Texture(_pDevice, width, height, flags);

            TEXTURE_LIST.Add(_tex);

            return _tex;
        }

        public virtual unsafe ITexture CreateTexture(int width, int height, [MarshalAs(UnmanagedType.U1)]bool automidhandle)
        {
            if (!_deviceValid)
                return null;

            var _tex = new D3D9Texture(_pDevice, width, height);

            TEXTURE_LIST.Add(_tex);

            // Set after construction so the midpoint uses the size of the created texture.
            if (automidhandle)
                _tex.AutoMidHandle = true;

            return _tex;
        }

        public virtual unsafe ITexture CreateTexture(Bitmap bmp, [MarshalAs(UnmanagedType.U1)] bool automidhandle)
        {
            if (!_deviceValid)
                return null;

            var _tex = new D3D9Texture(_pDevice, bmp);

            TEXTURE_LIST.Add(_tex);

            if(automidhandle)
                _tex.AutoMidHandle = true;

            return _tex;
        }

        public virtual unsafe ITexture3D CreateTexture3D(int width, int height, int depth)
        {
            // Not checked against _deviceValid and not added to TEXTURE_LIST.
            return new D3D9Texture3D(_pDevice, width, height, depth);
        }

        public virtual unsafe IEffect LoadEffect(string filename)
        {
            var effect = new D3D9Effect(_pDevice, filename);

            _effectList.Add(effect);

            return effect;
        }

        public virtual void DrawRectangle(RectangleF rect)
        {
            if (!_deviceValid)
                return;

            var v = new RectangleF(rect.X, rect.Y, rect.Width, rect.Height);

            // Edges run clockwise from the top-left corner, and each is drawn with the current
            // line state.
            DrawLine(v.Left, v.Top, v.Right, v.Top);
            DrawLine(v.Right, v.Top, v.Right, v.Bottom);
            DrawLine(v.Right, v.Bottom, v.Left, v.Bottom);
            DrawLine(v.Left, v.Bottom, v.Left, v.Top);
        }

        public virtual void DrawLine(PointF p1, PointF p2)
        {
            DrawLine(p1.X, p1.Y, p2.X, p2.Y);
        }

        public virtual void DrawTexture(ITexture tex, float x,float y,float rotation,float sx,float sy)
        {
            // Scaling must be set before Rotation because the Rotation setter bakes the current
            // scale into _ix, _iy, _jx and _jy. Both values stay in effect after this call.
            Scaling = new SizeF(sx, sy);
            Rotation = rotation;

            this.DrawTexture(tex, x, y);
        }

        public virtual IEffect Effect
        {
            get { return _currentEffect; }
            set { _currentEffect = value; }
        }

        public virtual Color ClearColor
        {
            get { return _clearColor; }
            set
            {
                _clearColor = value;
                // Packs the colour as 0xAARRGGBB with alpha always 0xFF, ignoring the colour's own
                // alpha. Example: R=10, G=20, B=30 gives 0xFF0A141E.
                _clsColor = (uint)(
                    (value.B)
                    | ((uint)((value.G) | ((uint)(((value.R) | (~(uint)(255u)))) << 8)) << 8));
            }
        }

        public virtual bool DeviceValid
        {
            get { return _deviceValid; }
        }

        public virtual Color Color
        {
            get { return _color; }
        }

        public virtual float LineWidth
        {
            get { return _lineWidth; }
            set
            {
                _lineWidth = value;
            }
        }

        public virtual SizeF Scaling
        {
            get
            {
                SizeF b = new SizeF(_scaleX, _scaleY);
                return b;
            }
            // Changing the scale does not update the rotated axes. Set Rotation again afterwards
            // for the new scale to reach them.
            set
            {
                _scaleX = value.Width;
                _scaleY = value.Height;
            }
        }

        public virtual float Rotation
        {
            // Takes degrees and builds the scaled, rotated axis vectors. Example: 90 degrees with
            // scale (2, 1) gives _ix = 0, _iy = -1, _jx = 2, _jy = 0.
            set
            {
                float fs, fc;

                _rotation = value;

                double t = value * (Math.PI / 180);

                fs = (float)(Math.Sin(t));
                fc = (float)(Math.Cos(t));

                _ix = (float)((float)(_scaleX) * (float)(fc));
                _iy = (float)((float)(_scaleY) * (float)(-fs));
                _jx = (float)((float)(_scaleX) * (float)(fs));
                _jy = (float)((float)(_scaleY) * (float)(fc));
            }
            get { return _rotation; }
        }

        public virtual BlendMode Blending
        {
            get { return _blend; }
        }

        public virtual FilterMode Filter
        {
            get { return _filter; }
        }

        public virtual float Alpha
        {
            get { return _alpha; }
        }

        public virtual PointF Origin
        {
            get { return new PointF(_originX, _originY); }
            set
            {
                _originX = value.X;
                _originY = value.Y;
            }
        }

        public virtual PointF Handle
        {
            get { return new PointF(_handleX, _handleY); }
            set
            {
                _handleX = value.X;
                _handleY = value.Y;
            }
        }

        public virtual Matrix4 WorldViewProjection
        {
            get { return _worldViewProj; }
        }

        public virtual Matrix4 WorldMatrix
        {
            get { return _modelMatrix; }
        }

        public virtual Matrix4 ViewMatrix
        {
            get { return _viewMatrix; }
        }

        public virtual Matrix4 ProjectionMatrix
        {
            get { return _projMatrix; }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Disposing();
            }
            else
            {
                Finalizing();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
