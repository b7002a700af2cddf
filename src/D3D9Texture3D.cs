using System;
using System.Drawing;
namespace Rendering
{
    public partial class D3D9Texture3D : ITexture3D
    {
        unsafe IDirect3DDevice9* _pDevice = null;
        unsafe IDirect3DVolumeTexture9* _pTexture = null;

        int _width = 0;
        int _height = 0;
        int _depth = 0;

        public virtual void Reset()
        {
        }

        public virtual void Free()
        {
        }

        /// <summary>
        /// Returns only width and height; the third dimension is read through Depth.
        /// </summary>
        public virtual Size Size
        {
            get { return new Size(_width, _height); }
        }

        public virtual int Depth
        {
            get { return _depth; }
        }

        public unsafe IDirect3DVolumeTexture9* Internal
        {
            get { return _pTexture; }
        }

        /// <summary>
        /// Calls Dispose(true), then suppresses finalization so cleanup runs only once.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
