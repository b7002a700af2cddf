/*
 * Wraps a Direct3D volume texture of the requested width, height and depth, with one level of
 * 32-bit ARGB texels in the managed pool.
 */
using System;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
namespace Rendering
{
    public partial class D3D9Texture3D : ITexture3D
    {
        unsafe IDirect3DDevice9* _pDevice = null;
        unsafe IDirect3DVolumeTexture9* _pTexture = null;

        int _width = 0;
        int _height = 0;
        int _depth = 0;

        public unsafe D3D9Texture3D(IDirect3DDevice9* _pDevice, int width, int height, int depth)
        {
            if (_pDevice == null)
                throw new Exception("Device is not valid.");

            this._pDevice = _pDevice;

            IDirect3DVolumeTexture9* texture;
            // Unlike D3D9Texture, the dimensions are passed on unchanged, with no power-of-two
            // rounding; a negative HRESULT throws before any field except the device is set.
            if (_pDevice->CreateVolumeTexture((uint)width, (uint)height, (uint)depth, 1, (uint)eTextureUsage.None, _D3DFORMAT.A8R8G8B8, (uint)eTexturePool.Managed, &texture, null) < 0)
                throw new Exception("failed to create volume texture.");

            _pTexture = texture;
            _width = width;
            _height = height;
            _depth = depth;
        }

        ~D3D9Texture3D()
        {
            Dispose(false);
        }

        public virtual void Reset()
        {
        }

        public virtual void Free()
        {
        }

        /// <summary>
        /// Reports only width and height; Depth gives the third dimension.
        /// </summary>
        public virtual Size Size
        {
            get { return new Size(_width, _height); }
        }

        public virtual int Depth
        {
            get { return _depth; }
        }

        /// <summary>
        /// Returns the raw pointer, which becomes null after disposal.
        /// </summary>
        public unsafe IDirect3DVolumeTexture9* Internal
        {
            get { return _pTexture; }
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

        /// <summary>
        /// Both Dispose paths end here; the volume texture is released once and the pointer
        /// cleared, so a later call does nothing.
        /// </summary>
        unsafe void Finalizing()
        {
            if (_pTexture != null)
            {
                _pTexture->Release();
                _pTexture = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
