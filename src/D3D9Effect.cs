using D3DXMath;
using System;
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

        public virtual IEffectTechnique CurrentTechnique
        {
            get {
                return _currentTechnique;
            } 
            // The cast throws InvalidCastException for a technique of any other type. Null passes
            // through and clears the current technique.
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

        /// <summary>
        /// Dispose(true) runs Disposing. Finalization is then suppressed so Finalizing is not
        /// repeated by the collector.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
