using System;
using System.Drawing;
namespace Rendering
{
    public partial class D3D9Rendertarget : IRendertarget
    {
        unsafe IDirect3DDevice9* _device = null;
        unsafe IDirect3DSurface9* _buffer = null;

        Size _size = new Size();
        eTextureFormat _format = 0;

        ITexture _texture = null;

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

        /// <summary>
        /// Returns the stored pointer without adding a reference, so callers must not release it.
        /// </summary>
        public unsafe IDirect3DSurface9* InternalSurface
        {
            get { return _buffer; }
        }

        /// <summary>
        /// Calls Dispose(true), then suppresses finalization so cleanup is not repeated by the
        /// finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
