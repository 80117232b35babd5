using System;
using System.Runtime.InteropServices;

namespace LorleFen.Ppcm.NonLinearRegression
{
	// This interface is only really used to set the name of the GUID assigned because of the ComVisible def.  We could have got away with 
	// just assigning the ClassInterface attribution directly to the class declaration, but then the names of the methods on the interface, 
	// would have been defined as "_PpcmNlrEquationEvaluatorClass".  


	/// <summary>
	/// Summary description for IPpcmNlrEquationEvaluator.
	/// </summary>
	[System.Runtime.InteropServices.InterfaceType( System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown )]
	[Guid("F0B1F4AD-6F5E-4eba-98E5-24F9D9C7381E")]
	[ComVisible( true )]
	public interface IPpcmNlrEquationEvaluator
	{
		/// <summary>
		/// Must fill yFirstDerivitive with the partial derivative of y for each coefficient, in
		/// coefficient order; the array passed in holds ParameterCount entries.
		/// </summary>
		void CalculatePoint ( double x, double[] coefficientValues, out double y, ref double[] yFirstDerivitive );
	} 
}
