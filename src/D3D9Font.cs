using System;
using System.Drawing;
using System.Windows.Forms;  
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
namespace Rendering
{
    public partial class D3D9Font : IFont
    {
        unsafe IDirect3DDevice9* _pDevice = null;
        unsafe ID3DXFont* _font = null;
        unsafe _D3DXFONT_DESCW* _fontDesc = null;

        string _fontfamily = null;
        System.Drawing.FontStyle _style;
        int _height;
        float _size;

        /// <summary>
        /// Family, size and style are stored before Reset because Reset receives only the device
        /// and must read the rest from these fields.
        /// </summary>
        public unsafe D3D9Font(IDirect3DDevice9* _pDevice, string fontFamily, float size, System.Drawing.FontStyle style)
        {
            _fontfamily = fontFamily;
            _size = size;
            _style = style;

            this.Reset(_pDevice);
        }

        public virtual unsafe ID3DXFont* Font
        {
            get { return _font; }
        }

        public virtual FontStyle Style
        {
            get { return _style; }
        }

        public virtual int Height
        {
            get { return _height; }
        }

        public virtual string FontFamily
        {
            get { return _fontfamily;}
        }

        public virtual float Size
        {
            get { return _size; }
        }

        /// <summary>
        /// True runs Disposing; false runs only Finalizing.
        /// </summary>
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
