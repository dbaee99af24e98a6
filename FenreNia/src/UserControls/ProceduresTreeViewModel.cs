/*
 * An empty class whose parameterless constructor does nothing; it holds no state.
 */
using Ralbedor.DataAccess.Domain;
using FenreNia.ViewModel;

namespace FenreNia.UserControls
{
	public class ProceduresTreeViewModel
	{

		public ProceduresTreeViewModel()
		{
		}
	}
}
