/*
 * Wraps a D3DX effect compiled from a file on the given device and exposes its technique and
 * parameter names, plus a selected technique that the renderer's drawing code applies through
 * Internal. The constructor loads the effect and walks its description once to fill both
 * collections. It then picks the first technique as current. Either Dispose path releases the
 * native effect and sets IsDisposed, after which the renderer skips this effect on device loss and
 * reset.
 */
using D3DXMath;
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Rendering
{
    public unsafe partial class D3D9Effect : IEffect
    {
        IDirect3DDevice9* _device = null;
        ID3DXEffect* _effect = null;
        EffectParameterCollection _parameters = null;
        EffectTechniqueCollection _techniques = null;
        
        D3D9EffectTechnique  _currentTechnique = null;

        string _name = "";

        bool _isDisposed = false;

        public D3D9Effect(IDirect3DDevice9* _pDevice, string filename)
        {
            _device = _pDevice;

            ID3DXEffect* effect;
            // Fixing the string yields a pointer to its null-terminated characters, which the
            // wide-character loader reads; a negative result is a failure HRESULT.
            fixed (char* file = filename)
                if (NativeMethods.D3DXCreateEffectFromFileW(_pDevice, file, null, null, 0, null, &effect, null) < 0)
                    throw new Exception("failed to load effect.");

            _effect = effect;
            _name = Path.GetFileNameWithoutExtension(filename);

            _D3DXEFFECT_DESC desc;
            // The description supplies the technique and parameter counts used as loop bounds
            // below.
            effect->GetDesc(&desc);

            _techniques = new EffectTechniqueCollection();
            for (uint i = 0; i < desc.Techniques; i++)
            {
                _D3DXTECHNIQUE_DESC technique;
                var handle = effect->GetTechnique(i);
                effect->GetTechniqueDesc(handle, &technique);
                // Each technique keeps its native handle, so the renderer can pass it to
                // SetTechnique without looking it up by name.
                _techniques.Add(new D3D9EffectTechnique(new string(technique.Name), handle));
            }

            _parameters = new EffectParameterCollection();
            for (uint i = 0; i < desc.Parameters; i++)
            {
                _D3DXPARAMETER_DESC parameter;
                // Top-level parameters are fetched by index with a null parent handle, and only
                // their names are stored.
                effect->GetParameterDesc(effect->GetParameter(null, i), &parameter);
                _parameters.Add(new string(parameter.Name));
            }

            // An effect with no techniques leaves CurrentTechnique null, and the renderer then
            // draws without the effect.
            if (_techniques.Count > 0)
                _currentTechnique = (D3D9EffectTechnique)_techniques[0];
        }

        ~D3D9Effect()
        {
            Dispose(false);
        }

        public ID3DXEffect* Internal
        {
            get { return _effect; }
        }

        void Disposing()
        {
            Finalizing();
        }

        void Finalizing()
        {
            if (_effect != null)
            {
                _effect->Release();
                _effect = null;
            }

            _isDisposed = true;
        }

        public virtual IEffectTechnique CurrentTechnique
        {
            get {
                return _currentTechnique;
            } 
            set {
                _currentTechnique = (D3D9EffectTechnique)value;
            }
        }

        public virtual bool IsDisposed
        {
            get { return _isDisposed; }
        }

        public virtual string Name
        {
            get { return _name; }
        }

        public virtual EffectParameterCollection Parameters
        {
            get { return _parameters; }
        }

        public virtual EffectTechniqueCollection Techniques
        {
            get { return _techniques; }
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
