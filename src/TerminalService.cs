/*
 * Holds the name of the active smart terminal and leaves initialization entirely to the base
 * service.
 */
namespace SmartTerminal
{
    public class TerminalService : AbstractService
    {
		private string _activeSmartTerminal;

		public string ActiveSmartTerminal {
			get { return _activeSmartTerminal; }
			set { if(_activeSmartTerminal != value){
					_activeSmartTerminal = value;
				}}
		}

		public override bool InitializeService()
        {
			return base.InitializeService();
			

        }
    }
}
