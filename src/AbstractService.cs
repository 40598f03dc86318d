using System;

namespace SmartTerminal
{
    /// <summary>
    /// Base of the host's services: InitializeService raises Initialize and reports success.
    /// </summary>
    public abstract class AbstractService : IService
    {
        public event EventHandler Initialize;

        public event EventHandler Unload;

        public virtual bool InitializeService()
        {
            if (Initialize != null)
                Initialize(this, EventArgs.Empty);
            return true;
        }
    }
}
