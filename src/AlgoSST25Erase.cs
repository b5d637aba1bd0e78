/*
 * Erases the flash with 4 KB sector-erase commands, making one EraseDevice call followed by
 * EndVerifyData per sector. When the wait reports failure, it throws SPI_ERASE_FAILED with the
 * failing sector address. It reads NumUserPages from the shared settings and is the EraseMethod
 * step that AlgoSST25 queues for erase jobs.
 */
using System.Collections.ObjectModel;
using ViperExceptions;
using AlgoApi;
using AlgoEvroliaBase;
using AlgoFoundation;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlgoMctSST25
{
    [System.Serializable]
    class AlgoSST25Erase : IRun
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

        public string Name => "Device Initialization, Read Device Configuration Information";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;

        #endregion
       
        public AlgoSST25Erase(AlgoFpgaApiv04 apiV04, StdSpiAlgorithmSettings parms)
        {
            _apiV04 = apiV04;
            _parms = parms;
        }

        /// <summary>
        ///     Run the operation
        /// </summary>
        /// <remarks>
        ///     Throws ViperException
        /// </remarks>
        public void Run()
        {
            var numPages = _parms.NumUserPages;

            // The erase runs only when NumUserPages is at most 256; for larger values Run returns
            // without sending any command.
            if (numPages <= 256)
            {
                //Erase in 4096 bytes per iteration (16 pages)

                //SpiCmdSectorErase = 0x20,
                var spiCmdParameters = new SQspiCommandParameters("Erase Command - 4K", 0x20, 1, 1, 1,3,0,0,5,0x06,0xfe);

                for (uint sector = 0; sector < numPages / 16; sector += 16)
                {
                    //absolute address for sector!
                    var addr = sector * 4096;
                    // The byte address, which is the loop counter times 4096, is passed along with
                    // the 4096-byte sector size. The same address is reported if the erase fails.
                    _apiV04.EraseDevice(spiCmdParameters, 16, 4096, addr, 4096);
                    // Waits for the erase, passing an argument of 20000, before the next sector
                    // starts. A failure ends the loop, so later sectors are left unerased.
                    var responseVerify = _apiV04.EndVerifyData(20000);
                    if (responseVerify.Fail)
                    {
                        throw new ViperException(ErrorCodes.SPI_ERASE_FAILED,
                            $" {responseVerify.ResponseString} at address 0x{addr:X} - status 0x{responseVerify.ResponseValue:X8} ");
                    }
                }
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            // There are no settings to check, so this always reports no errors.
            var hasErrors = false;
            return hasErrors;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            var hasErrors = false;
            return hasErrors;
        }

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
