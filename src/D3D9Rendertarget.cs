/*
 * Provides an offscreen surface the renderer can draw into. It creates a render-target D3D9Texture
 * and holds that texture's top-level surface, which the renderer binds through InternalSurface.
 * The texture stays reachable through Texture, so the drawn image can be used as an ordinary
 * texture.
 */
using System;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
namespace Rendering
{
    public partial class D3D9Rendertarget : IRendertarget
    {
        unsafe IDirect3DDevice9* _device = null;
        unsafe IDirect3DSurface9* _buffer = null;

        Size _size = new Size();
        eTextureFormat _format = 0;

        ITexture _texture = null;

        public unsafe D3D9Rendertarget(IDirect3DDevice9* _pDevice, int width, int height)
        {
            _device = _pDevice;

            var texture = new D3D9Texture(_pDevice, width, height, eTextureFlags.RenderTarget);
            _texture = texture;

            IDirect3DSurface9* surface;
            // GetSurfaceLevel adds a reference to the surface; Finalizing releases it before
            // disposing the texture that owns it.
            if (texture.Internal->GetSurfaceLevel(0, &surface) < 0)
                throw new Exception("failed to get surface.");

            _buffer = surface;
            // Size keeps the requested size, while the texture itself is rounded up to powers of
            // two, so a 300x200 request gives a 512x256 surface.
            _size = new Size(width, height);
            // Matches the A8R8G8B8 format that every D3D9Texture is created with.
            _format = eTextureFormat.A8R8G8B8;
        }

        ~D3D9Rendertarget()
        {
            Dispose(false);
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

        void Disposing()
        {
            Finalizing();
        }

        unsafe void Finalizing()
        {
            if (_buffer != null)
            {
                _buffer->Release();
                _buffer = null;
            }

            if (_texture != null)
            {
                _texture.Dispose();
                _texture = null;
            }
        }

        public virtual Size Size
        {
            get { return _size; }
        }

        public virtual eTextureFormat Format
        {
            get { return _format; }
        }

        public virtual ITexture Texture
        {
            get { return _texture; }
        }

        public unsafe IDirect3DSurface9* InternalSurface
        {
            get { return _buffer; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
