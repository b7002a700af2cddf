/*
 * Holds a 2D Direct3D texture with 32-bit ARGB pixels whose native size is the image size rounded
 * up to powers of two. Every construction, and every content update that changes the size, goes
 * through CreateInternal. It releases the old texture, computes the padded size and the _u1 and
 * _v1 coordinates, and creates a new texture with the stored pool and usage. Pixels are copied row
 * by row into the image part of the locked texture only. Dispose(true) also removes the texture
 * from the renderer's shared list.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
namespace Rendering
{
    public partial class D3D9Texture : ITexture
    {
        unsafe IDirect3DDevice9* _pDevice = null;
        unsafe IDirect3DTexture9* _pTexture = null;

        Size _imgSize = new Size();
        PointF _handle = new PointF();

        bool _midHandle = false;

        Size _internalSize = new Size();

        eTexturePool _pool;
        eTextureUsage _usage;
        eTextureFlags _flags;

        /// <summary>
        /// Right and bottom texture coordinates of the image inside the padded texture, read by the
        /// renderer's DrawTexture.
        /// </summary>
        public float _u1;
        public float _v1;

        public unsafe D3D9Texture(IDirect3DDevice9* _pDevice, int width, int height, eTextureFlags flags)
        {
            if (_pDevice == null)
                throw new Exception("Device is not valid.");

            this._pDevice = _pDevice;

            _flags = flags;

            if (flags == eTextureFlags.Scratch)
            {
                _pool = eTexturePool.SystemMemory;
                _usage = eTextureUsage.Dynamic;
            }
            else if (flags == eTextureFlags.RenderTarget)
            {
                _pool = eTexturePool.Default;
                _usage = eTextureUsage.RenderTarget;
            }
            else
            {
                _pool = eTexturePool.Managed;
                _usage = eTextureUsage.None;
            }

            CreateInternal(new Size(width,height), _D3DFORMAT.A8R8G8B8, _pool, _usage);
        }

        public unsafe D3D9Texture(IDirect3DDevice9* _pDevice, Bitmap bmp)
        {
            if (_pDevice == null)
                throw new Exception("Device is not valid.");

            if(bmp == null)
                throw new Exception("Assigned bitmap is a nullptr.");

            this._pDevice = _pDevice;

            this._usage = eTextureUsage.None;
            this._pool = eTexturePool.Managed;

            CreateInternal(bmp.Size, _D3DFORMAT.A8R8G8B8,_pool,_usage);
            // The bitmap already has the size just created, so UpdateContent only copies pixels.
            UpdateContent(bmp);
        }

        public unsafe D3D9Texture(IDirect3DDevice9* _pDevice, int width, int height)
        {
            if (_pDevice == null)
                throw new Exception("Device is not valid.");

            this._pDevice = _pDevice;

            this._usage = eTextureUsage.None;
            this._pool = eTexturePool.Managed;

            CreateInternal(new Size(width, height), _D3DFORMAT.A8R8G8B8, eTexturePool.Managed, eTextureUsage.None);
        }

        public virtual void UpdateContent(Bitmap bmp)
        {
            // A new size recreates the texture with the pool and usage chosen at construction; the
            // same size reuses it and only copies pixels.
            if (bmp.Size != _imgSize)
            {
                CreateInternal(bmp.Size, _D3DFORMAT.A8R8G8B8, _pool, _usage);
            }

            CopyToTexture(bmp);
        }

        public virtual unsafe void UpdateContent(IntPtr ptr, Size size, int stride)
        {
            if (size != _imgSize)
            {
                CreateInternal(size, _D3DFORMAT.A8R8G8B8, _pool, _usage);
            }

            // The buffer must hold _imgSize.Height rows, stride bytes apart, each with width*4
            // bytes in the texture's pixel layout.
            CopyToTexture(ptr.ToPointer(), (uint)stride);
        }

        #region ITexture Members

        public virtual Size Size
        {
            get { return _imgSize; }
        }

        public virtual Size InternalSize
        {
            get { return _internalSize; }
        }

        public virtual PointF Handle
        {
            get
            {
                return _handle;
            }
            set
            {
                _handle = value;
            }
        }

        public virtual bool AutoMidHandle
        {
            // While set, the handle stays on the midpoint, also when the content is resized.
            // Setting false keeps the current handle.
            set
            {
                _midHandle = value;

                if (value)
                {
                    _handle = new PointF(_imgSize.Width * 0.5f, _imgSize.Height * 0.5f);
                }
            }
        }

        unsafe void CreateInternal(Size size, _D3DFORMAT format, eTexturePool pool, eTextureUsage usage)
        {
            Finalizing();

            UpdateInternalSize(size.Width, size.Height);

            IDirect3DTexture9* texture;
            // Creates one mip level only. On failure the old texture is already released, and
            // _internalSize, _u1 and _v1 describe the new size while _imgSize keeps the old one.
            if (_pDevice->CreateTexture((uint)_internalSize.Width, (uint)_internalSize.Height, 1, (uint)usage, format, (uint)pool, &texture, null) < 0)
                throw new Exception("failed to create texture.");

            _pTexture = texture;
            _imgSize = size;

            if (_midHandle)
                _handle = new PointF(size.Width * 0.5f, size.Height * 0.5f);
        }

        unsafe void CopyToTexture(Bitmap bmp)
        {
            // Format32bppArgb lays out bytes as blue, green, red, alpha, the same order as
            // A8R8G8B8, so rows copy without conversion; LockBits converts bitmaps in other
            // formats.
            var data = bmp.LockBits(new Rectangle(Point.Empty, bmp.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                CopyToTexture(data.Scan0.ToPointer(), (uint)data.Stride);
            }
            finally
            {
                bmp.UnlockBits(data);
            }
        }

        unsafe void CopyToTexture(void* pData, uint stride)
        {
            _D3DLOCKED_RECT rect;
            if (_pTexture->LockRect(0, &rect, null, 0) < 0)
                throw new Exception("failed to lock texture.");

            // Source rows are stride bytes apart and destination rows Pitch bytes apart; only
            // _imgSize.Width*4 bytes per row are copied, so the padding beyond the image is left
            // untouched.
            for (int y = 0; y < _imgSize.Height; y++)
                Buffer.MemoryCopy((byte*)pData + y * stride, (byte*)rect.pBits + y * rect.Pitch, rect.Pitch, _imgSize.Width * 4);

            _pTexture->UnlockRect(0);
        }

        void Disposing()
        {
            // Only the Dispose(true) path touches the shared list; a texture still in that list is
            // referenced by it and so is not finalized.
            if (D3D9Renderer.TEXTURE_LIST != null)
                D3D9Renderer.TEXTURE_LIST.Remove(this);

            Finalizing();
        }

        unsafe void Finalizing()
        {
            if (_pTexture != null)
            {
                _pTexture->Release();
                _pTexture = null;
            }
        }

        ~D3D9Texture()
        {
            Dispose(false);
        }

        public unsafe void DeleteTempBuffer(void* pData)
        {
            NativeMethods.delete(pData);
        }

        public void UpdateInternalSize(int width, int height)
        {
            // Rounds each dimension up to a power of two, with a minimum of 1: width 100 gives 128
            // and _u1 = 100/128 = 0.78125, while width 128 stays 128 with _u1 = 1.
            int w = 1;
            int h = 1;

            if (w < width)
            {
                do
                {
                    w = w << 1;
                } while (w < width);
            }
        
            if (h < height)
            {
                do
                {
                    h = h << 1;
                } while (h < height);
            }

            _internalSize = new Size(w, h);

            _u1 = (1.0f / w) * width;
            _v1 = (1.0f / h) * height;
        }

        public unsafe IDirect3DTexture9* Internal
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

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
