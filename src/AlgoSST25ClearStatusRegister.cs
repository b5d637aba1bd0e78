/*
 * Clears the status register before programming. It writes a fixed value, 0 by default, then reads
 * the register back. A failed write or a masked read-back that differs from the written value
 * throws ViperException SPI_RUNTIME_ERROR. The read and the mask come from AlgoSST25StatusRegister
 * and the shared settings. The step is queued only for Program jobs in the Test flow.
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
    class AlgoSST25ClearStatusRegister : IRun
    {
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        #region Locals

        private readonly AlgoFpgaApiv04 _apiV04;
        private readonly StdSpiAlgorithmSettings _parms;
        /// <summary>
        /// This is the value both written and expected back. Init leaves it at the constructor
        /// default of 0, so Write Protect Enable and BP[1:0] are expected clear after the write.
        /// </summary>
        private readonly byte _clearValue;

        #endregion

        #region Properties

        // Properties
        public bool Optional => true;
        public string Name => "Clear Device Register";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public bool Enabled { get; set; }

        #endregion


        public AlgoSST25ClearStatusRegister(AlgoFpgaApiv04 apiV04, StdSpiAlgorithmSettings parms, byte clearValue = 0)
        {
            _apiV04 = apiV04;
            _parms = parms;
            Enabled = true;
            _clearValue = clearValue;
        }

        /// <summary>
        ///     Run the operation
        /// </summary>
        /// <remarks>
        ///     Throws ViperException
        /// </remarks>
        public void Run()
        {
            // SpiCmdWriteStatusReg = 0x01, SpiCmdEnableWriteStatusReg = 0x50,

            var writeCmdParameter = new SQspiCommandParameters("Write Status Register", 0x01, 1, 1, 1,1,0,0,5,0x50,0xfe);

            // Writes one byte. A failed transfer throws before the read-back, so the register is
            // then never checked.
            var res = _apiV04.WriteRegister(writeCmdParameter, _clearValue, 1);
            if (res.Fail)
            {
                throw new ViperException(ErrorCodes.SPI_RUNTIME_ERROR,
                    $@" Failed to write Status Register - Status: {res.ResponseValue:X}  ");
            }

            // Reads the register back with 0x05. A failed read or a mismatch of the StatusRegisterMask bits
            // with the written value stops the job here, before the flash is touched.
            var apiRes = AlgoSST25StatusRegister.ReadStatusRegister(_apiV04);
            Logger.Info(_apiV04.CreateStringFromBuffer("Status Register value from device: ", apiRes.ResponseData));
            
            // Only the masked bits are compared, so other status bits cannot fail the check.
            // Example with mask 0x8C and clear value 0: a read of 0x02 masks to 0x00 and passes,
            // while a read of 0x80 masks to 0x80 and throws. The message shows the unmasked byte.
            if (_clearValue != (apiRes.ResponseData[0] & _parms.StatusRegisterMask))
            {
                throw new ViperException(ErrorCodes.SPI_RUNTIME_ERROR,
                    $@"Status Register - Bit:[7-0] - Expected:0x{_clearValue:X} - Actual:0x{apiRes.ResponseData[0]:X} ");
            }
        }

        #region IOperation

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
