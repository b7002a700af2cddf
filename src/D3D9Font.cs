/*
 * Builds a D3DX font from a GDI font family, size and style, and keeps those three values so the
 * native font can be rebuilt on any device. The constructor and the renderer's device reset both
 * go through Reset, which releases the previous font and its unmanaged description before creating
 * new ones. After creation the description is read back from the font, so Height reports what D3DX
 * actually produced.
 */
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

        public unsafe D3D9Font(IDirect3DDevice9* _pDevice, string fontFamily, float size, System.Drawing.FontStyle style)
        {
            _fontfamily = fontFamily;
            _size = size;
            _style = style;

            this.Reset(_pDevice);
        }

        public virtual unsafe void Reset(IDirect3DDevice9* device)
        {
            // Releases any earlier font and frees its description, so repeated calls do not leak
            // either one.
            Finalizing();

            _pDevice = device;
            _fontDesc = (_D3DXFONT_DESCW*)Marshal.AllocHGlobal(sizeof(_D3DXFONT_DESCW));
            *_fontDesc = new _D3DXFONT_DESCW();

            // A temporary GDI font converts the point size into the pixel height used by the D3DX
            // description.
            using (var font = new System.Drawing.Font(_fontfamily, _size, _style))
                _fontDesc->Height = font.Height;
            // 700 and 400 are the GDI bold and normal weights, and Italic is 1 or 0.
            _fontDesc->Weight = (_style & System.Drawing.FontStyle.Bold) != 0 ? 700u : 400u;
            _fontDesc->Italic = (_style & System.Drawing.FontStyle.Italic) != 0 ? 1 : 0;
            // At most 31 characters are copied into the zeroed struct, so a zero always ends the
            // face name.
            for (int i = 0; i < _fontfamily.Length && i < 31; i++)
                _fontDesc->FaceName[i] = _fontfamily[i];

            ID3DXFont* pFont;
            if (NativeMethods.D3DXCreateFontIndirectW(device, _fontDesc, &pFont) < 0)
                throw new Exception("failed to create font.");

            _font = pFont;
            _font->GetDescW(_fontDesc);
            _height = _fontDesc->Height;
        }

        void Disposing()
        {
            Finalizing();
        }

        unsafe void Finalizing()
        {
            if (_font != null)
            {
                _font->Release();
                _font = null;
            }

            if (_fontDesc != null)
            {
                Marshal.FreeHGlobal((IntPtr)_fontDesc);
                _fontDesc = null;
            }
        }

        ~D3D9Font()
        {
            Dispose(false);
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
