/*
 * Handles the user-configurable status-register byte after the region steps. Run picks its action
 * from the JobOperation that the queue builder stored in the shared settings. Program writes
 * StatusReg and verifies it, Verify only verifies, ReadRegister copies the device byte into
 * StatusReg, and any other value does nothing. ReadStatusRegister is also called by
 * AlgoSST25ClearStatusRegister. Validate limits StatusReg to the StatusRegisterMask bits and to
 * values that keep every bit of the initial value set.
 */
using System;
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
    class AlgoSST25StatusRegister : IRun
    {
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        #region Locals

        /// <summary>
        /// Holds the initial value from the constructor, which is 0 as built in Init. Validate
        /// treats its set bits as already programmed and requires StatusReg to keep them.
        /// </summary>
        private readonly byte _defaultValue;
        private readonly AlgoFpgaApiv04 _apiV04;
        private readonly StdSpiAlgorithmSettings _parms;

        #endregion

        // Properties
        public bool Optional => true;
        public string Name => "Device Register Setup";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public bool Enabled { get; set; }

        /// <summary>
        /// Exposed as a per-part setting shown in hexadecimal. The value entered here is what
        /// Program writes and Verify expects.
        /// </summary>
        [Configurable("Status Register (Bit: 7-0)", ConfigurationAccess.Part, "See Notes for more info... ",
            ConfigurationPresentation.Hexadecimal)]
        public byte StatusReg { get; set; }


        public AlgoSST25StatusRegister(AlgoFpgaApiv04 apiV04, StdSpiAlgorithmSettings parameter, byte initValue = 0)
        {
            _apiV04 = apiV04;
            _parms = parameter;
            Enabled = true;
            StatusReg = initValue;
            _defaultValue = initValue;
        }

        /// <summary>
        ///     Run the operation
        /// </summary>
        /// <remarks>
        ///     Throws ViperException
        /// </remarks>
        public void Run()
        {
            System.Console.WriteLine("---------------------------------------------I am running the Status Register---------------------------------------------");
            
            // This is the value ConstructOperationQueue set for the current job: Program for Test
            // programming jobs, Verify for other Test jobs, and ReadRegister for QuickCheckOnly.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    {
                        System.Console.WriteLine("---------------------------------------------Program and Verify Status Register---------------------------------------------");

                        // Like the clear step, this write passes 0x50 (EWSR) as its preceding command;
                        // unlike it, no mask.
                        var writeCmdParameter = new SQspiCommandParameters("Write Status Register", 0x01, 1, 1, 1, 1, 0, 0, 5, 0x50);

                        // Writes the whole byte; only Validate keeps bits outside
                        // StatusRegisterMask out of it.
                        var res = _apiV04.WriteRegister(writeCmdParameter, StatusReg, 1);

                        if (res.Fail)
                        {
                            throw new ViperException(ErrorCodes.SPI_RUNTIME_ERROR,
                                $@" Failed to write Status Register - Status:0x{res.ResponseValue:X8} - {res.ResponseString}  ");
                        }
                        // Reads back straight after the write, so a value the device does not hold
                        // shows up as SPI_VERIFY_FAILED.
                        VerifyStatusRegister();
                        break;
                    }
                case JobOperation.Verify:
                    {
                        System.Console.WriteLine("---------------------------------------------Verify Status Register---------------------------------------------");

                        VerifyStatusRegister();
                        break;
                    }
                case JobOperation.ReadRegister:
                    {
                        var apiRes = ReadStatusRegister(_apiV04);

                        System.Console.WriteLine("---------------------------------------------Read Status Register: {0}---------------------------------------------", apiRes.ResponseData);


                        Logger.Info(_apiV04.CreateStringFromBuffer("Read - Status Register: ", apiRes.ResponseData));
                        // Stores the full unmasked byte, so after a quick check StatusReg holds
                        // the device value including bits outside the mask.
                        StatusReg = apiRes.ResponseData[0];
                        break;
                    }//End Read Case
                }//End Switch
        }//End Algo Operation Run()

        /// <summary>
        /// Reads the status register with 0x05; a failed read throws SPI_RUNTIME_ERROR.
        /// </summary>
        internal static spiApiResponse ReadStatusRegister(AlgoFpgaApiv04 apiV04)
        {
            // Throws instead of returning a failed response, so callers can index ResponseData[0]
            // without checking Fail.
            var apiRes = apiV04.ReadSpecialData(0x05, 1, 10);
            if (apiRes.Fail)
            {
                throw new ViperException(ErrorCodes.SPI_RUNTIME_ERROR,
                    $@" Failed to read Status Register - Status: {apiRes.ResponseValue:X}  ");
            }
            return apiRes;
        }

        /// <summary>
        /// Compares only the bits in StatusRegisterMask; busy, write-enable and the other bits are left out.
        /// </summary>
        private void VerifyStatusRegister()
        {
            var apiRes = ReadStatusRegister(_apiV04);
            
            // Example with mask 0x8C and StatusReg 0x8C: a read of 0x8E masks to 0x8C and passes,
            // while a read of 0x0C masks to 0x0C and throws.
            if (StatusReg != (apiRes.ResponseData[0] & _parms.StatusRegisterMask))
            {
                throw new ViperException(ErrorCodes.SPI_VERIFY_FAILED,
                    $@"Status Register - Bit:[7-0] - Expected:0x{StatusReg:X} - Actual:0x{apiRes.ResponseData[0]:X} ");
            }
        }

        #region IOperation

        public bool Validate(Collection<DriverValidationError> errors)
        {
            var hasErrors = false;
            // Rejects bits outside the mask. With mask 0x8C, a value of 0x10 ORs to 0x9C, which
            // differs from 0x8C, so it is reported.
            if ((StatusReg | _parms.StatusRegisterMask) != _parms.StatusRegisterMask)
            {
                errors.Add(new DriverValidationError(200,
                    $@"Invalid value in Status Register - Value:0x{StatusReg:X2} - Usable bit Mask:0x{_parms.StatusRegisterMask:X2} "));
                hasErrors = true;
            }

            // Every bit of the initial value must stay set. With an initial value of 0x80,
            // StatusReg 0x0C ANDs to 0x00 and is reported; with Init's initial value of 0 this
            // check never fails.
            if ((StatusReg & _defaultValue) != _defaultValue)
            {
                errors.Add(new DriverValidationError(200,
                    $@"Invalid value in Status Register - Value:0x{StatusReg:X2} - Already programmed bits:0x{_defaultValue:X2} "));
                hasErrors = true;
            }
            // Both checks can add an error in one call; true means at least one error was added.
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
