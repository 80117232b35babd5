/*
 * Exceptions raised out of a regression run: ENlrException puts a fixed line naming NLR.Execute()
 * before its message and can wrap an inner exception; SingularMatrixException specialises it for
 * pivot failures.
 */
using System;

namespace LorleFen.Ppcm.NonLinearRegression
{
    public class ENlrException: ApplicationException
    {
        public ENlrException(Exception innerException): 
            base("An exception occurred during NLR.Execute()\n" + innerException.Message,innerException)
        {}

        public ENlrException(string message):
            base("An exception occurred during NLR.Execute()\n" + message)
        {}
    }

    public class SingularMatrixException: ENlrException
    {

        public SingularMatrixException(string message): 
            base(message)
        {
        }
    }
}
