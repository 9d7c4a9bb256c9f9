namespace Implementations
{
    using System.Collections.Generic;
    using ZalraVex.Interface;

    /// <summary>
    /// Defined methods specific to the PAX device and its connectivity
    /// </summary>
    public interface IPax : IRemoteDevice
    {
        /// <summary>
        /// EMV PARAMETER 
        /// </summary>
        /// <param name="varName">Variable names</param>
        /// <param name="varName1">Variable name 1</param>
        /// <param name="varName2">Variable name 2</param>
        /// <param name="varName3">Variable name 3</param>
        /// <param name="varName4">Variable name 4</param>
        /// <returns>Result list of value(s)</returns>
        List<string> GetVar(string varName, string varName1 = null, string varName2 = null, string varName3 = null, string varName4 = null);

        /// <summary>
        /// Sets device variable(s).
        /// </summary>
        /// <param name="varName">Variable(s)</param>
        /// <param name="varValue">Variable value(s)</param>
        /// <param name="varName1">Variable name 1</param>
        /// <param name="varValue1">Variable value 1</param>
        /// <param name="varName2">Variable name 2</param>
        /// <param name="varValue2">Variable value 2</param>
        /// <param name="varName3">Variable name 3</param>
        /// <param name="varValue3">Variable value 3</param>
        /// <param name="varName4">Variable name 4</param>
        /// <param name="varValue4">Variable value 4</param>
        /// <returns>True success, False no</returns>
        bool SetVar(string varName, string varValue, string varName1 = null, string varValue1 = null, string varName2 = null, string varValue2 = null, string varName3 = null, string varValue3 = null, string varName4 = null, string varValue4 = null);

        /// <summary>
        /// Gets or sets unique transaction per period
        /// </summary>
        string OriginalTransRef { get; set; }

        /// <summary>
        /// Recover a transaction.
        /// </summary>
        /// <param name="ecrRefNum">Unique transaction reference</param>
        void RecoverTransaction(string ecrRefNum);
    }
}
