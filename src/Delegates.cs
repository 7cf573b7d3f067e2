using System;
using System.Drawing;

namespace MicroUpgrade
{
	/// \brief Evento di fine programmazione: bState vale true se l'aggiornamento è riuscito.
	public delegate void ProgEventHandler(object sender, bool bState);

	/// \brief Delegati per le chiamate Invoke dal thread di programmazione ai controlli della finestra.
	public delegate void DelegateBoolParameter(bool bParam);
	/// <summary>
	/// Each signature matches the Programmer setter it wraps, so Control.Invoke can call it from
	/// the programming thread.
	/// </summary>
	public delegate void DelegateStringParameter(string strParam);
	public delegate void DelegateColorParameter(Color cParam);
	public delegate void DelegateIntParameter(int iParam);
	public delegate void DelegateVoidParameter();
}
