/*
 * Describes one SPI serial flash part and builds the operations that run against it. The
 * constructor fixes the part constants. Init turns them into one shared StdSpiAlgorithmSettings, a
 * flash region and the ID check, status-register clear, status-register setup and erase
 * operations. ConstructOperationQueue then picks from those objects by flow type and job settings.
 * Init must run first, because the queue builder reads Parameters and indexes the operation lists
 * by the order Init filled them. The queue builder also writes JobOperation into the shared
 * settings, and the status-register step reads it when it runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ViperExceptions;
using AlgoApi;
using AlgoBase;
using AlgoEvroliaBase;
using AlgoEvroliaBase.StdOperations;
using AlgoFoundation;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using Newtonsoft.Json;

namespace AlgoMctSST25
{
    public partial class AlgoSST25 : BaseAlgo, IDriverOperationQueue
    {
        public AlgoSST25()
        {
            Name = "MTC support";
            Keywords = "SPI Serial Flash";
            DriverFeature = "Status Register Support";
            ReleaseStatus = DriverReleaseStatus.Released;

            AlgoTypeVersion = 0x01;
            Version = 0x00;
            AlgoFlavor = 0x00;
            DeviceId = 0x000095EC;
            MemorySize = "512KBit";
            Manufacturer = ManufacturerList.Microchip;
            DeviceMenuName = "SST25VF512A-33-4C-SAE";
            PartNamesString = "SST25VF512A-33-4C-SAE,SST25VF512A-33-4I-SAE,SST25VF512A-33-4E-SAE";
            DevicePackage = "SO8";
            AdapterListString = "130102";

            NumUserPages = 256;
            PageSize = 256;

            BpBits = 2;
 
            // 0x8C keeps bits 7, 3 and 2, which are the Write Protect Enable and BP[1:0] bits
            // listed in FootNotes. The status-register operations mask device reads with it and
            // check user values against it.
            StatusRegisterMask = 0x8C;
            ChipId = new byte[] {0xBF, 0x48}; 
            HasStatusRegister1 = false;

            PinResourceFilter = new[]
            {
                "EX1&SKIP", "EX9", "EX10", "EX11&SKIP", "EX12&SKIP", "EX18"
            };

            // Must come after the four assignments it is derived from.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            ClockSpeed = ClockFrequency.ClkFreq25MHz;
            IoVoltage = VoltageLevel.Vio3_3V;

            // Set some timeouts
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;

            FootNotes =
                "Status Register:\r\n" +
                "  Bit        Name                            Settings:\r\n" +
                "   7         Write Protect Enable            0: Disabled(Default), 1: Enabled\r\n" +
                "  3-2        BP[1:0]                         See Protected Area table";

            AlgoVersioning = new AlgoVersioning("1.8.9.17", "spi_V04");
        }

        public bool HasStatusRegister1 { get; set; }

        /// <summary>
        /// One instance is shared by every operation built in Init, so the JobOperation that
        /// ConstructOperationQueue writes here is the value they read. It is null until Init runs.
        /// </summary>
        public StdSpiAlgorithmSettings Parameters { get; set; }

        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            var readCmdParameters = new SQspiCommandParameters("High-Speed-Read", 0x0B, 1, 1, 1, 3, 0, 8);
            var programCmdParameters = new SQspiCommandParameters("Byte Programming", 0x02, 1, 1, 1, 3, 0, 0, 5, 0x06, 0xfc);

            // Takes a snapshot of the property values when Init runs, so later property changes do
            // not reach operations that already hold it.
            Parameters = new StdSpiAlgorithmSettings
            {
                DutId = DutId,
                PageSize = PageSize,
                NumUserPages = NumUserPages,
                ClockSpeed = ClockSpeed,
                DataWidth = DataWidth,
                DataMode = DataMode,
                IoVoltage = IoVoltage,
                InitTimeoutMs = InitTimeoutMs,
                BusyTimeoutMs = BusyTimeoutMs,
                EraseTimeoutMs = EraseTimeoutMs,
                ChipId = ChipId,
                BlankState = BlankState,
                StatusRegisterMask = StatusRegisterMask,
            };

            IDictionary<string, string> CustomFilters = new Dictionary<string, string>();
            // This is the only memory region, so it is region 0, the index ConstructOperationQueue
            // looks for in enabledRegions.
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, CustomFilters,  FpgaApiV04, Parameters, readCmdParameters, programCmdParameters);
            MemoryRegions.Add(FlashCrc32);

            // No customer functions but they are expected
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            // The add order is relied on: the queue builder takes the ID check as
            // PreRegionOperations[0], the clear as PreRegionOperations[1] and the status-register
            // setup as PostRegionOperations[0].
            PreRegionOperations.Add(new AlgoSST25NonStandardId(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoSST25ClearStatusRegister(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoSST25StatusRegister(FpgaApiV04, Parameters));
            EraseOperation = new AlgoSST25Erase(FpgaApiV04, Parameters);
        }

        public override string CollectDeviceInfo()
        {
            // Always returns {"id":1,"transformations":{},"memoryRegions":{}} without touching the
            // device.
            var id = 1;
            var transformations = new { };
            var memoryRegions = new { };
            return JsonConvert.SerializeObject(new { id, transformations, memoryRegions });
        }

        /// <summary>
        /// In the Test flow the queue order is ID check, status-register clear, blank check, erase,
        /// protected-area check, then write and verify or verify alone, each added only when the
        /// job settings call for it. QuickCheckOnly queues the ID check and a quick check over
        /// enabledRegions. Every flow, including any other type, ends with the status-register
        /// step.
        /// </summary>
        public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var retVal = new Queue<DriverOperation>();

            var job = Convert.ToInt32(JobProcessEnum);
                    
          if (type == ExecutionFlowType.Test)
          {
                // Any job other than Program becomes Verify here, so the final status-register
                // step verifies instead of writing.
                Parameters.JobOperation = (job == (int) JobProcess.Program) ? JobOperation.Program : JobOperation.Verify;
 
                // In the Test flow the ID check can be switched off through Enabled, while
                // QuickCheckOnly queues it regardless.
                if (PreRegionOperations[0].Enabled)
                {
                    retVal.Enqueue(new DriverOperation(DriverOperationType.CustomUserOperation,                                                         PreRegionOperations[0]));
                }
 
                if (Parameters.JobOperation == JobOperation.Program)
                {
                    //Need To Clear Register Before Writing and Verifying
                    retVal.Enqueue(new DriverOperation(DriverOperationType.CustomUserOperation,                                                         PreRegionOperations[1]));
                }

                var jobBce = Convert.ToInt32(JobBceProcessEnum);
                // Example: ErasePlusTest queues blank check, erase and protected-area check.
                // ErasePlusProgram queues erase and protected-area check. EraseOnly queues only
                // the erase, and TestOnly only the protected-area check.
                if (jobBce == (int) JobBceProcess.ErasePlusTest)
                {
                    retVal.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, new[] {0}));
                }
                // Add the erase operation for specified jobs
                if (jobBce == (int) JobBceProcess.ErasePlusTest || jobBce == (int) JobBceProcess.ErasePlusProgram ||
                    jobBce == (int) JobBceProcess.EraseOnly)
                {
                    retVal.Enqueue(new DriverOperation(DriverOperationType.EraseMethod, EraseOperation));
                }
                // Add the Protection check for jobs that include either a program or verify
                if (jobBce == (int) JobBceProcess.ErasePlusTest || jobBce == (int) JobBceProcess.ErasePlusProgram ||
                    jobBce == (int) JobBceProcess.TestOnly)
                {
                    retVal.Enqueue(new DriverOperation(DriverOperationType.ProtectedAreaMemoryCheck, null, new[] {0}));
                }
                // Add the memory region operations
                if (enabledRegions != null && enabledRegions.Contains(0))
                {
                    switch (job)
                    {
                        case (int)JobProcess.Program:
                            retVal.Enqueue(new DriverOperation(DriverOperationType.Write, null, enabledRegions));
                            retVal.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                        case (int)JobProcess.Verify:
                            retVal.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.QuickCheckOnly)
            {
                // Makes the final status-register step read the device byte into its StatusReg
                // instead of writing or verifying.
                Parameters.JobOperation = JobOperation.ReadRegister;         

                retVal.Enqueue(new DriverOperation(DriverOperationType.CustomUserOperation, PreRegionOperations[0]));

                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    retVal.Enqueue(new DriverOperation(DriverOperationType.QuickCheck, null, enabledRegions));
                }
                else
                {
                    // Here an empty or null region list is an error, unlike in the Test flow.
                    throw new ViperException(ErrorCodes.DRIVER_ENABLE_REQUIRED,
                        "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            // Always add the post-region operations
            System.Console.WriteLine(" ********** Add Operation to the Queue: {0} ", PostRegionOperations[0].Name);
            // For flow types that set no JobOperation above, this step acts on whatever value the
            // shared settings still hold.
            retVal.Enqueue(new DriverOperation(DriverOperationType.CustomUserOperation, PostRegionOperations[0]));

            return retVal;
        }

        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Delegates to the base ValidateOperations with the pre- and post-region lists and
            // their Set2 counterparts; the erase operation and the flash region are not passed.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations,
                PostRegionOperationsSet2);
        }
    }
}
