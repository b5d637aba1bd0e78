/*
 * Checks the device identity. It resets the command interface, reads ID bytes with command 0xAB
 * and compares them byte for byte with the ChipId in the shared settings. A failed read, a wrong
 * length or a wrong byte throws ViperException SPI_ID_ERROR. It is PreRegionOperations[0] in
 * AlgoSST25 and is queued in both the Test and QuickCheckOnly flows.
 */
using System.Collections.ObjectModel;
using System.Linq;
using ViperExceptions;
using AlgoApi;
using AlgoEvroliaBase;
using AlgoFoundation;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlgoMctSST25
{
    [System.Serializable]
    class AlgoSST25NonStandardId : IRun
    {
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        #region Locals

        private readonly AlgoFpgaApiv04 _apiV04;
        private readonly StdSpiAlgorithmSettings _parms;

        #endregion

        #region Properties

        // Properties
        public bool Optional => false;
        private bool _enabled = true;
        public bool Enabled { get => _enabled; set => _enabled = value; }

        public string Name => "ID Check";
        public bool ModifiesDevice => false;
        public bool RunSerial => true;

        #endregion

        public AlgoSST25NonStandardId(AlgoFpgaApiv04 apiV04, StdSpiAlgorithmSettings parameters)
        {
            _apiV04 = apiV04;
            _parms = parameters;
        }

        /// <summary>
        ///     Run the operation
        /// </summary>
        /// <remarks>
        ///     Throws ViperException
        /// </remarks>
        public void Run()
        {
            // Runs before the empty-ChipId check, so the interface is reset even when that check
            // then throws.
            _apiV04.ResetCommandInterface();

            var chipIdLength = _parms.ChipId.Length;

            // An empty expected ID fails here before any read is sent.
            if (chipIdLength == 0)
            {
                throw new ViperException(ErrorCodes.SPI_ID_ERROR, "Device ID Error -  ChipId buffer is empty ");
            }

            var readCmdParameters = new SQspiCommandParameters("Read ID", 0xAB, 1, 1, 1, 3, 0, 0);

            var res = _apiV04.ReadDataFifo(readCmdParameters, 0, 1, 2,out var data);
            // The buffer is logged before res.Fail is checked, so the log shows whatever came back
            // even from a failed transfer.
            Logger.Info(_apiV04.CreateStringFromBuffer("ID String: ", data));
            if (res.Fail)
            {
                throw new ViperException(ErrorCodes.SPI_ID_ERROR, "Device ID Error !!! ");
            }

            // Example: with the two-byte ChipId set in AlgoSST25, a one-byte reply fails here and
            // reports length 1. Only a reply of equal length reaches the byte comparison.
            if (data.Length != chipIdLength)
            {
                throw new ViperException(ErrorCodes.SPI_ID_ERROR,
                    $"Device ID Error - unexpected ID length from device - {data.Length} !!! ");
            }

            // SequenceEqual compares in order, so the right bytes in swapped order, 0x48 then
            // 0xBF, still fail.
            if (!data.SequenceEqual(_parms.ChipId))
            {
                throw new ViperException(ErrorCodes.SPI_ID_ERROR,
                    $"Device ID Error -  {_apiV04.CreateStringFromBuffer("Expected: ", _parms.ChipId)} -  {_apiV04.CreateStringFromBuffer("From Chip: ", data)} !!! ");
            }
        }

        #region IOperation

        public bool Validate(Collection<DriverValidationError> errors)
        {
            var hasErrors = false;
            return hasErrors;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            var hasErrors = false;
            return hasErrors;
        }

        #endregion

        #region IData

        // IData
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        #endregion

        #region IOperationMessage

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        #endregion
    }
}
