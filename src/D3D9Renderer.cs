/*
 * Drives a Direct3D 9 device for 2D drawing in a window. The constructor creates the device,
 * stores capabilities in static fields and sets up a pixel-space projection through SetupDevice.
 * Each frame runs Clear, which begins the scene, then the draw calls, then Present, which ends the
 * scene and shows it; every drawing call does nothing while the device is invalid. Draw calls
 * build four screen-space vertices on the stack and hand them to DrawQuad. Fonts, effects and
 * textures it creates are tracked so Reset can notify or rebuild them around a device reset.
 */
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
        /// <summary>
        /// Kept in unmanaged memory for the renderer's lifetime and passed to both CreateDevice and
        /// Reset; NotifyResize edits the back buffer size in place before calling Reset.
        /// </summary>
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

        /// <summary>
        /// Product of model, view and projection, computed only in SetupDevice; because model and
        /// view are identity, it equals the projection.
        /// </summary>
        D3DXMath.Matrix4 _worldViewProj = null;

        unsafe IDirect3DDevice9* _pDevice = null;

        /// <summary>
        /// False before the device exists, after a failed Reset or Present, and after disposal;
        /// drawing, Clear, Present and the texture factory methods check it.
        /// </summary>
        bool _deviceValid = false;

        /// <summary>
        /// The texture last bound to stage 0, so DrawTexture rebinds only when the texture changes;
        /// DrawLine and SetupDevice set it back to null.
        /// </summary>
        ITexture _lastTexture = null;

        float _scaleX = 1.0f;
        float _scaleY = 1.0f;
        float _scale = 1.0f;

        float _rotation = 0.0f;

        /// <summary>
        /// Rotated and scaled axis vectors built by the Rotation setter: a corner offset (px, py)
        /// maps to (px*_ix + py*_iy, px*_jx + py*_jy).
        /// </summary>
        float _ix = 0.0f;
        float _iy = 0.0f;
        float _jx = 0.0f;
        float _jy = 0.0f;

        float _originX = 0;
        float _originY = 0;

        /// <summary>
        /// DrawLine subtracts Handle from Origin; DrawTexture ignores this field and uses the
        /// texture's own handle.
        /// </summary>
        float _handleX = 0;
        float _handleY = 0;

        Color _color = Color.White;
        float _alpha = 1.0f;
       
        uint _d3dColor = 0xFFFFFFFF;

        BlendMode _blend = BlendMode.None;
        FilterMode _filter = FilterMode.None;

        /// <summary>
        /// Packed form of the clear color passed to the device's Clear; the ClearColor setter keeps
        /// it in step with _clearColor.
        /// </summary>
        uint _clsColor = 0x00000000;
        Color _clearColor = Color.Black;

        float _lineWidth = 1.0f;

        /// <summary>
        /// Static, so every renderer shares it; a texture removes itself from it when disposed
        /// through Dispose(true).
        /// </summary>
        public static List<ITexture> TEXTURE_LIST;

        List<IFont> _fontList = null;
        List<IEffect> _effectList = null;

        /// <summary>
        /// Counted reference to the device's back buffer, bound when Rendertarget is set to null
        /// and released before every device Reset.
        /// </summary>
        unsafe IDirect3DSurface9* _pBackBuffer = null;
        IRendertarget _rendertarget = null;

        /// <summary>
        /// A vertex of the format XYZ | DIFFUSE | TEX1.
        /// </summary>
        public struct Vertex
        {
            public float X, Y, Z;
            public uint Color;
            public float U, V;

            public Vertex(float x, float y, uint color, float u, float v)
            {
                X = x; Y = y; Z = 0; Color = color; U = u; V = v;
            }
        }

        public unsafe D3D9Renderer(IntPtr windowHandle, Size size)
        {
            if (TEXTURE_LIST == null)
                TEXTURE_LIST = new List<ITexture>();

            _fontList = new List<IFont>();
            _effectList = new List<IEffect>();

            _pd3d9 = NativeMethods.Direct3DCreate9(32);
            if (_pd3d9 == null)
                throw new Exception("failed to create direct3d.");

            _D3DCAPS9 caps;
            _pd3d9->GetDeviceCaps(0, 1, &caps);

            CAPS_DYNAMICTEXTURES = (caps.Caps2 & 0x20000000) != 0;
            CAPS_MAX_TEXTURE_WIDTH = (int)caps.MaxTextureWidth;
            CAPS_MAX_TEXTURE_HEIGHT = (int)caps.MaxTextureHeight;
            // The major version sits in bits 8 to 15, so a value of 0xFFFF0300 gives 3. These
            // statics are overwritten by every renderer constructed.
            CAPS_PIXEL_PS_VERSION = (int)((caps.PixelShaderVersion >> 8) & 0xFF);
            CAPS_PIXEL_VS_VERSION = (int)((caps.VertexShaderVersion >> 8) & 0xFF);

            // A zero width or height becomes 1 by 1, so neither the back buffer nor the projection
            // built from it has a zero dimension.
            if (size.Width == 0 || size.Height == 0)
                size = new Size(1, 1);

            _pd3dpp = (_D3DPRESENT_PARAMETERS_*)Marshal.AllocHGlobal(sizeof(_D3DPRESENT_PARAMETERS_));
            *_pd3dpp = new _D3DPRESENT_PARAMETERS_();
            _pd3dpp->Windowed = 1;
            _pd3dpp->SwapEffect = 1;
            _pd3dpp->hDeviceWindow = windowHandle.ToPointer();
            _pd3dpp->BackBufferWidth = (uint)size.Width;
            _pd3dpp->BackBufferHeight = (uint)size.Height;

            IDirect3DDevice9* device;
            // D3DADAPTER_DEFAULT, D3DDEVTYPE_HAL, D3DCREATE_HARDWARE_VERTEXPROCESSING
            if (_pd3d9->CreateDevice(0, 1, windowHandle.ToPointer(), 0x40, _pd3dpp, &device) < 0)
                throw new Exception("failed to create device.");

            _pDevice = device;
            // SetupDevice runs before the device is marked valid, so the transforms, states and
            // back buffer reference that drawing relies on are in place first.
            SetupDevice();
            _deviceValid = true;
            // Builds the axis vectors; until this runs _ix and _jy are 0, and every textured
            // corner would collapse onto the draw point.
            Rotation = 0;
        }

        ~D3D9Renderer()
        {
            Dispose(false);
        }

        unsafe void SetupDevice()
        {
            _modelMatrix = Matrix4.Identity;
            _viewMatrix = Matrix4.Identity;
            // Left 0, right width, bottom height and top 0 map pixel coordinates with y growing
            // downward: on an 800x600 back buffer, (0,0) is the top-left corner and (800,600) the
            // bottom-right.
            _projMatrix = Matrix4.OrthoOffCenterLH(0, _pd3dpp->BackBufferWidth, _pd3dpp->BackBufferHeight, 0, 0, 1);
            _worldViewProj = _modelMatrix * _viewMatrix * _projMatrix;

            // D3DTS_WORLD, D3DTS_VIEW, D3DTS_PROJECTION
            fixed (float* m = _modelMatrix.M) _pDevice->SetTransform(256, m);
            fixed (float* m = _viewMatrix.M) _pDevice->SetTransform(2, m);
            fixed (float* m = _projMatrix.M) _pDevice->SetTransform(3, m);

            // D3DRS_LIGHTING off, D3DRS_CULLMODE D3DCULL_NONE
            _pDevice->SetRenderState(137, 0);
            _pDevice->SetRenderState(22, 1);
            _pDevice->SetFVF(0x142);

            IDirect3DSurface9* backBuffer;
            _pDevice->GetRenderTarget(0, &backBuffer);
            _pBackBuffer = backBuffer;
            // The device now targets its back buffer and its texture binding is unknown, so both
            // caches start cleared and the next DrawTexture rebinds.
            _rendertarget = null;
            _lastTexture = null;
        }

        public virtual unsafe void Reset()
        {
            // Fonts and effects are told the device is lost, and the held back buffer reference is
            // dropped, before Reset, because Direct3D 9 will not reset while such device-dependent
            // references remain.
            foreach (D3D9Font font in _fontList)
                if (font.Font != null)
                    font.Font->OnLostDevice();

            foreach (D3D9Effect effect in _effectList)
                if (!effect.IsDisposed)
                    effect.Internal->OnLostDevice();

            if (_pBackBuffer != null)
            {
                _pBackBuffer->Release();
                _pBackBuffer = null;
            }

            // On failure the method stops here with the device invalid, and fonts and effects stay
            // lost until a later Reset succeeds.
            _deviceValid = _pDevice->Reset(_pd3dpp) >= 0;
            if (!_deviceValid)
                return;

            // Fonts are rebuilt through D3D9Font.Reset, which releases the old font and creates a
            // new one on this device; effects only get OnResetDevice.
            foreach (D3D9Font font in _fontList)
                if (font.Font != null)
                    font.Reset(_pDevice);

            foreach (D3D9Effect effect in _effectList)
                if (!effect.IsDisposed)
                    effect.Internal->OnResetDevice();

            // Rebuilds the projection from the possibly new back buffer size and takes a fresh
            // back buffer reference.
            SetupDevice();
        }

        void Disposing()
        {
            // Clearing the lists only drops references; each texture, font and effect keeps its
            // native object until its own disposal or finalizer. The static texture list is
            // cleared for every renderer sharing it.
            if (TEXTURE_LIST != null && TEXTURE_LIST.Count > 0)
                TEXTURE_LIST.Clear();

            if (_fontList != null && _fontList.Count > 0)
                _fontList.Clear();
            
            if (_effectList != null && _effectList.Count > 0)
                _effectList.Clear();

            Finalizing();
        }

        unsafe void Finalizing()
        {
            // Releases the back buffer before the device and the device before the Direct3D
            // object, then frees the present parameters.
            if (_pBackBuffer != null)
            {
                _pBackBuffer->Release();
                _pBackBuffer = null;
            }

            if (_pDevice != null)
            {
                _pDevice->Release();
                _pDevice = null;
            }

            if (_pd3d9 != null)
            {
                _pd3d9->Release();
                _pd3d9 = null;
            }

            if (_pd3dpp != null)
            {
                Marshal.FreeHGlobal((IntPtr)_pd3dpp);
                _pd3dpp = null;
            }

            _deviceValid = false;
        }

        public virtual unsafe void NotifyResize(Size size)
        {
            if (_pDevice != null)
            {
                if (size.Width == 0 || size.Height == 0)
                    size = new Size(1, 1);

                _pd3dpp->BackBufferWidth = (uint)size.Width;
                _pd3dpp->BackBufferHeight = (uint)size.Height;

                this.Reset();
            }
        }

        public virtual unsafe IFont LoadFont(string fontfamily, float size, FontStyle style)
        {
            // Added to _fontList so Reset can rebuild it after a device reset.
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
                throw new Exception("failed to load image.");
            }

            // The bitmap is disposed once the texture has copied its pixels; if the device is
            // invalid, CreateTexture returns null and the bitmap is still disposed.
            using (bmp)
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

            using (bmp)
                return CreateTexture(bmp, automidhandle);
        }

        public virtual unsafe ITexture CreateTexture(int width, int height, eTextureFlags flags)
        {
            if (!_deviceValid)
                return null;

            // The flags choose the memory pool and usage inside D3D9Texture, and the texture joins
            // the shared list.
            var texture = new D3D9Texture(_pDevice, width, height, flags);

            TEXTURE_LIST.Add(texture);

            return texture;
        }

        public virtual unsafe ITexture CreateTexture(int width, int height, [MarshalAs(UnmanagedType.U1)]bool automidhandle)
        {
            if (!_deviceValid)
                return null;

            var texture = new D3D9Texture(_pDevice, width, height);

            TEXTURE_LIST.Add(texture);

            if (automidhandle)
                texture.AutoMidHandle = true;

            return texture;
        }

        public virtual unsafe ITexture CreateTexture(Bitmap bmp, [MarshalAs(UnmanagedType.U1)] bool automidhandle)
        {
            if (!_deviceValid)
                return null;

            var texture = new D3D9Texture(_pDevice, bmp);

            TEXTURE_LIST.Add(texture);

            if(automidhandle)
                texture.AutoMidHandle = true;

            return texture;
        }

        public virtual unsafe ITexture3D CreateTexture3D(int width, int height, int depth)
        {
            return new D3D9Texture3D(_pDevice, width, height, depth);
        }

        public virtual unsafe IEffect LoadEffect(string filename)
        {
            // Listed so Reset can send it lost and reset notifications; Reset skips disposed
            // effects.
            var effect = new D3D9Effect(_pDevice, filename);

            _effectList.Add(effect);

            return effect;
        }

        public virtual unsafe IRendertarget CreateRendertarget(int width, int height)
        {
            return new D3D9Rendertarget(_pDevice, width, height);
        }

        public virtual unsafe void Clear()
        {
            if (!_deviceValid)
                return;

            // Clears to _clsColor with depth 1.0, then opens the scene that Present closes, so
            // each frame's draw calls must come between the two.
            _pDevice->Clear(0, null, 1, _clsColor, 1.0f, 0);
            _pDevice->BeginScene();
        }

        /// <summary>
        /// Ends the scene and shows it. A failed Present leaves the device invalid.
        /// </summary>
        public virtual unsafe void Present()
        {
            if (!_deviceValid)
                return;

            _pDevice->EndScene();

            if (_pDevice->Present(null, null, null, null) < 0)
                _deviceValid = false;
        }

        public virtual void DrawRectangle(RectangleF rect)
        {
            if (!_deviceValid)
                return;

            DrawLine(rect.Left, rect.Top, rect.Right, rect.Top);
            DrawLine(rect.Right, rect.Top, rect.Right, rect.Bottom);
            DrawLine(rect.Right, rect.Bottom, rect.Left, rect.Bottom);
            DrawLine(rect.Left, rect.Bottom, rect.Left, rect.Top);
        }

        public virtual void DrawLine(PointF p1, PointF p2)
        {
            DrawLine(p1.X, p1.Y, p2.X, p2.Y);
        }

        public virtual void DrawTexture(ITexture tex, float x,float y,float rotation,float sx,float sy)
        {
            // Both values stay in effect after this call.
            Scaling = new SizeF(sx, sy);
            Rotation = rotation;

            this.DrawTexture(tex, x, y);
        }

        public virtual unsafe void DrawTexture(ITexture tex, float x, float y)
        {
            if (!_deviceValid)
                return;

            var texture = (D3D9Texture)tex;
            if (tex != _lastTexture)
            {
                _pDevice->SetTexture(0, texture.Internal);
                _lastTexture = tex;
            }

            float w = tex.Size.Width;
            float hgt = tex.Size.Height;
            var h = tex.Handle;

            // Corners run top-left, top-right, bottom-right, bottom-left around the handle, with
            // texture coordinates from 0 to _u1 and _v1 so only the image part of the padded
            // texture is sampled. With a 100x50 image, centred handle (50,25), no rotation or
            // scaling, Origin 0, and a draw at (200,100), the corners are (150,75), (250,75),
            // (250,125) and (150,125).
            Vertex* v = stackalloc Vertex[4];
            v[0] = Corner(x, y, -h.X, -h.Y, 0, 0);
            v[1] = Corner(x, y, w - h.X, -h.Y, texture._u1, 0);
            v[2] = Corner(x, y, w - h.X, hgt - h.Y, texture._u1, texture._v1);
            v[3] = Corner(x, y, -h.X, hgt - h.Y, 0, texture._v1);

            DrawQuad(v);
        }

        Vertex Corner(float x, float y, float px, float py, float u, float v)
        {
            // Adds the draw point and Origin to the offset (px, py) turned by the axis vectors. At
            // 90 degrees and scale 1, _ix and _jy are about 0, _iy is -1 and _jx is 1, so an
            // offset (10, 0) lands 10 pixels below the point.
            return new Vertex(x + _originX + px * _ix + py * _iy, y + _originY + px * _jx + py * _jy, _d3dColor, u, v);
        }

        /// <summary>
        /// Draws a quad LineWidth wide from (x1, y1) to (x2, y2), moved by Origin minus Handle.
        /// </summary>
        public virtual unsafe void DrawLine(float x1, float y1, float x2, float y2)
        {
            if (!_deviceValid)
                return;

            // Lines are untextured, so any bound texture is unbound and the cache cleared.
            if (_lastTexture != null)
            {
                _pDevice->SetTexture(0, null);
                _lastTexture = null;
            }

            float dx = x2 - x1, dy = y2 - y1;
            // (nx, ny) is perpendicular to the line, with length LineWidth/2. From (0,0) to (10,0)
            // at width 2, scale is 0.1 and the normal is (0,1), giving corners (0,1), (10,1),
            // (10,-1) and (0,-1) before the offset.
            float scale = _lineWidth * 0.5f / (float)Math.Sqrt(dx * dx + dy * dy);
            float nx = -dy * scale, ny = dx * scale;
            // Lines ignore Rotation and Scaling; only Origin minus Handle moves them.
            float ox = _originX - _handleX, oy = _originY - _handleY;

            Vertex* v = stackalloc Vertex[4];
            v[0] = new Vertex(x1 + ox + nx, y1 + oy + ny, _d3dColor, 0, 0);
            v[1] = new Vertex(x2 + ox + nx, y2 + oy + ny, _d3dColor, 0, 0);
            v[2] = new Vertex(x2 + ox - nx, y2 + oy - ny, _d3dColor, 0, 0);
            v[3] = new Vertex(x1 + ox - nx, y1 + oy - ny, _d3dColor, 0, 0);

            DrawQuad(v);
        }

        unsafe void DrawQuad(Vertex* v)
        {
            // If the effect is not a D3D9Effect or has no current technique, the quad is drawn
            // directly with the device's current state.
            var effect = _currentEffect as D3D9Effect;
            var technique = effect == null ? null : (D3D9EffectTechnique)effect.CurrentTechnique;

            // D3DPT_TRIANGLEFAN
            if (technique == null)
            {
                _pDevice->DrawPrimitiveUP(6, 2, v, (uint)sizeof(Vertex));
                return;
            }

            uint passes;
            // The technique is set on every draw, so a change to CurrentTechnique takes effect on
            // the next quad, which is then drawn once per reported pass.
            effect.Internal->SetTechnique(technique.Handle);
            effect.Internal->Begin(&passes, 0);
            for (uint i = 0; i < passes; i++)
            {
                effect.Internal->BeginPass(i);
                _pDevice->DrawPrimitiveUP(6, 2, v, (uint)sizeof(Vertex));
                effect.Internal->EndPass();
            }
            effect.Internal->End();
        }

        public virtual IEffect Effect
        {
            get { return _currentEffect; }
            set { _currentEffect = value; }
        }

        /// <summary>
        /// The target drawn to; null is the back buffer.
        /// </summary>
        public virtual unsafe IRendertarget Rendertarget
        {
            get { return _rendertarget; }
            set
            {
                var surface = value == null ? _pBackBuffer : ((D3D9Rendertarget)value).InternalSurface;
                // If the device rejects the surface, an exception is thrown and the previous
                // Rendertarget value stays.
                if (_pDevice->SetRenderTarget(0, surface) < 0)
                    throw new Exception("failed to set render target.");
                _rendertarget = value;
            }
        }

        public virtual Color ClearColor
        {
            get { return _clearColor; }
            set
            {
                _clearColor = value;
                // Packs the color as ARGB with alpha forced to 255 and the Color's own alpha
                // ignored: R 0x12, G 0x34 and B 0x56 give 0xFF123456.
                _clsColor = value.B | (value.G | (value.R | ~255u) << 8) << 8;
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
                return new SizeF(_scaleX, _scaleY);
            }
            // The rotated axes are built again with the new scale.
            set
            {
                _scaleX = value.Width;
                _scaleY = value.Height;
                Rotation = _rotation;
            }
        }

        public virtual float Rotation
        {
            set
            {
                float fs, fc;

                _rotation = value;

                // Converts degrees to radians; the axes then hold cosine and sine scaled by
                // _scaleX for the x offset and by _scaleY for the y offset.
                double t = value * (Math.PI / 180);

                fs = (float)Math.Sin(t);
                fc = (float)Math.Cos(t);

                _ix = _scaleX * fc;
                _iy = _scaleY * -fs;
                _jx = _scaleX * fs;
                _jy = _scaleY * fc;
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
