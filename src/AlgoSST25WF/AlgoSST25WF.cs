#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;

using AlgoFoundation;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlgoApi;
using ViperExceptions;


using DataIO.Viper.DriverInterface.Driver;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using System.Collections;


// 11/26/2014 Changed AdapterID to 130102
#endregion

namespace AlgoMctSST25.AlgoSST25WF
{
  /// <summary>
  /// Driver for one SPI flash part: fixes the device constants, builds the read, program and erase
  /// command sets, and orders the operations for each job flow.
  /// </summary>
  public class AlgoSST25WF : BaseAlgo, IDriverOperationQueue
  {
    #region Constructor

    public AlgoSST25WF()
      : base()
    {
      #region AlgorithmSpecific
      Name = "MTC SST25 256 Byte Page Support";  
      Keywords = "SPI Serial Flash"; 
      DriverFeature = "Main Memory and Status Register";
      AlgoTypeVersion = 1;
      Version = 0;
      AlgoFlavor = 0;

      // DeviceId, Version, AlgoTypeVersion and AlgoFlavor together feed CalculateDriverId, so
      // changing any of them changes the driver id.
      DeviceId = 14762;
      MemorySize = "4MBit";
      Manufacturer = ManufacturerList.Microchip;

      DeviceMenuName = "SST25WF040B-40I/SN";
      PartNamesString = "SST25WF040B-40I/SN,SST25WF040BT-40I/SN,SST25WF040B-40E/SN,SST25WF040BT-40E/SN";
      DevicePackage = "SO8";
      AdapterListString = "130102"; 
      
      // 2048 pages of 256 bytes is 524288 bytes, which matches the 4MBit MemorySize; the erase
      // path picks its strategy from this page count.
      NumUserPages = 2048L;
      PageSize = 256;
      BpBits = 3;
      // Status bits are compared through this mask, 0xBC = bits 7 and 5..2.
      StatusRegisterMask = 0xBC;
      // IdCheckOperation compares the chip's reply against these three bytes.
      ChipId = new byte[] { 0x62, 0x16, 0x13 };

      IoVoltage = VoltageLevel.V180;
      // Selects the dual-output read command in Init instead of the single-line read.
      hasDualOutput = true;
      
      // H4 - Added Flavor value
      DriverId = this.CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

      InitTimeoutMs = 3000;
      BusyTimeoutMs = 500;
      ClockSpeed = ClockFrequency.Hz4M;     
      
      FootNotes = "Device Register Information:";
      // With BpBits fixed at 3 the else branch is always taken; both branches describe the same
      // bits.
      if (BpBits == 2)
      {
        FootNotes += "\r\nStatus Register:\r\n" +
          "  Bit        Name                            Settings:    \r\n" +
          "   7         Status Register Write Enable    0: Enabled(Default), 1: Disabled\r\n" +
          "  4-2        BP[2:0]                         See Protected Area table";
      }
      else
      {
        FootNotes += "\r\n			Status Register:\r\n" +
          "  Bit        Name                            Settings:    \r\n" +
          "   7         Status Register Write Enable    0: Enabled(Default), 1: Disabled\r\n" +
          "  4-2        BP[2:0]                         See Protected Area table";
      }

      #region Pin Resource Filters
      // Entries carrying "&SKIP" are marked differently from the plain pin names.
      PinResourceFilter = new string[] { 
        "EX1&SKIP", 
        "EX9", 
        "EX10",
        "EX11",
        "EX12&SKIP", 
        "EX18&SKIP"};
      #endregion

      #endregion

      #region Versioning
      AlgoVersioning = new AlgoVersioning("1.8.9.17", "spi_V04");
      #endregion
    }
    
    #endregion

    #region Functionality

    public AlgoDioBase.StdSpiAlgorithmSettings Parameters { get; set; }
    public bool hasDualOutput { get; set; }

    
    #region Initialize Functionality
    /// <summary>
    /// Init must run before ConstructOperationQueue, which indexes PreRegionOperations and
    /// PostRegionOperations and sets values on Parameters.
    /// </summary>
    public override void Init()
    {
      // Initialize the FPGA Resources.
      AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
      PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

      // Initialize the FPGA API
      // --------------------------------------------------------------------------
      FpgaApiV04 = (FpgaApi as AlgoApi.AlgoFpgaApiv04);
 
      // Initialize the Command structure
      // Sequence: | Command Name | CmdPhases | CmdCode | CmdPhaseConfig | DataPhaseConfig |
      //           | AddrPhaseConfig | NumAddrBytes | ModePhaseConfig | DummyPhaseConfig |
      //           | DataSize | Mode | NumDummyCycles | DataDelay | DataSetupDelay | HoldDelay |
      //           | DataDelayCycles | DataSetupDelayCycles | HoldDelayCycles | const = 0
      //           | iAmprun = 0 |

      SQspiCommandParameters readCmdParams;
      // Both read commands use a 3-byte address and 8 dummy cycles and differ in opcode and data
      // line configuration.
      if (hasDualOutput)
      {
        readCmdParams = new SQspiCommandParameters(
          "Fast-Read Dual Output",      // CommandName
          59,                           // CmdPhases                0x3B    Read command that can work on all SST25 Flash memory devices
          1, 2, 1, 3,                   // CmdQuadCfg, DataQuadCfg, AddrQuadCfg, DataAddrQuadCfg
          0, 8);                        //  = 3 send address, 0 data input phase, 8 dummy cycles
      }
      else
      {
        readCmdParams = new SQspiCommandParameters(
          "High-Speed Read",            // CommandName
          11,                           // CmdPhases                0x0B  Read command that can work on all SST25 Flash memory devices
          1, 1, 1, 3,                   // CmdQuadCfg, DataQuadCfg, AddrQuadCfg
          0, 8);                        //  = 3 send address, 0 data input phase, 8 dummy cycles
      }
      
      // The program command is shared by both read choices and is handed to the CRC region
      // together with the read command.
      SQspiCommandParameters writeCmdParams = new SQspiCommandParameters(
        "Page Program",                 // CommandName
        2,                              // CmdPhases     Write (Program) command for all SST25 Flash memory density
        1, 1, 1, 3,                     // CmdQuadCfg, DataQuadCfg, AddrQuadCfg, DataAddrQuadCfg,
        0,0,                            // Data and mode phase = 0-NA
        5, 6,                           // PollMask 5th bit should be 0 for successful write; PollMatch LN should be high
        0xfc, 0x00,							        // 0xfc, because top most two bits (B1,B0) in status register are dont cray
        0xFF);                          // Max Timeout is 0xFF * 100 = 255 * 100 = 26ms 

      // Initialize the Flash Algorithm Settings, and Operations
      // --------------------------------------------------------------------------
      Parameters = new StdSpiAlgorithmSettings
      {
        DutId = DutId,
        PageSize = PageSize,                                    // Added by Merge
        NumUserPages = NumUserPages,
        ClockSpeed = this.ClockSpeed,
        DataWidth = this.DataWidth,
        DataMode = this.DataMode,
        IoVoltage = this.IoVoltage,                              // Added by Merge 10/31/14
        InitTimeoutMs = this.InitTimeoutMs,
        BusyTimeoutMs = this.BusyTimeoutMs,                      // Added by Merge 10/29/14
        EraseTimeoutMs = this.EraseTimeoutMs,                    // Added by Merge 10/31/14
        ChipId = this.ChipId,
        BlankState = this.BlankState,
        StatusRegisterMask = this.StatusRegisterMask
      };

      // set the Flash CRC
      IDictionary<string, string> dictionary = new Dictionary<string, string>();

      // Flash is the only memory region, so it is region index 0 in the flow below.
      FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, dictionary, FpgaApiV04, Parameters, readCmdParams, writeCmdParams);
      MemoryRegions.Add(FlashCrc32);

      // PowerUp and PowerDown Operations
      PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
      PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

      // initialize the PreRun Operations
      PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));

      // Index 1 in PreRegionOperations; ConstructOperationQueue relies on this order (0 = ID
      // check, 1 = clear status).
      PreRegionOperations.Add(new AlgoSST25ClearStatusRegister(FpgaApiV04, Parameters, 0));

      // initialize the PostRun Operations
      PostRegionOperations.Add(new AlgoSST25StatusRegister(FpgaApiV04, Parameters, 0));			//******* THIS IS THE POST RUN CHECK FOR SUCCESSFUL PROGRAM by reading Status Register *****

      // initialize Erase operation
      EraseOperation = new AlgoSST25WFErase(FpgaApiV04, Parameters);
    }

    #endregion
    
    #region Collect Device Information
    
    public override string CollectDeviceInfo()
    {
      var pt1 = new { };
      var pt2 = new { };
       
      return JsonConvert.SerializeObject(new { Version = 1, pt1, pt2 });
    }
    
    #endregion
    
    #region Operations    
    /// <summary>
    /// Order for Program flow: ID check, status clear when writing, blank check/erase steps,
    /// program/verify, then the status read. Readback flow: ID check, read, status read.
    /// </summary>
    public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
    {
      Queue<DriverOperation> operationQueue = new Queue<DriverOperation>();
      
      // get flow parameters from UI
      int job = System.Convert.ToInt32(JobProcessEnum);                   // Write/Read

      if (type == ExecutionFlowType.Program)
      {
        // Any job other than Program is treated as verify-only.
        Parameters.JobOperation = (job == (int)AlgoDioBase.FlowJob.Program) ? JobOperation.JN_JobWrite : JobOperation.JN_JobVerify;

        // pre-run operations
        if (PreRegionOperations[0].Enabled)
        {
          // ID check is skipped only when the user disables it in the Program flow; Readback
          // always runs it.
          operationQueue.Enqueue(new DriverOperation(DriverOperationType.Operation, PreRegionOperations[0], null));
        }

        // clear the status register when writing
        if (Parameters.JobOperation == JobOperation.JN_JobWrite)
        {
          // Clearing the status register is done only for a write so that a verify-only run leaves
          // the device unchanged.
          operationQueue.Enqueue(new DriverOperation(DriverOperationType.Operation, PreRegionOperations[1], null));
        }
        // Blank Check or Erase
        int eraseType = System.Convert.ToInt32(JobBceProcessEnum);
        // BCE runs a device blank check before erasing and a region blank check after, the fullest
        // sequence.
        if (eraseType == (int)FlowJob.BCE)
        {
          operationQueue.Enqueue(new DriverOperation(DriverOperationType.DeviceBlankCheck, null, new int[] { 0 }));
        }
        // Erase
        if (eraseType == (int)FlowJob.BCE ||
            eraseType == (int)FlowJob.BCE_Erase ||
            eraseType == (int)FlowJob.BCE_Retry)
        {
          // Erase is queued as a logical operation rather than as a region operation.
          operationQueue.Enqueue(new DriverOperation(DriverOperationType.LogicalOperation, EraseOperation, null));
        }
        // Blank Check
        if (eraseType == (int)FlowJob.BCE ||
            eraseType == (int)FlowJob.BCE_Erase ||
            eraseType == (int)FlowJob.BCE_BlankCheck)
        {
          operationQueue.Enqueue(new DriverOperation(DriverOperationType.RegionBlankCheck, null, new int[] { 0 }));
        }

        // check what regions are enabled (can only be Flash (0))
        if (enabledRegions != null && enabledRegions.Contains(0))
        {
          // Job values other than Program and Verify queue nothing here, leaving only the pre-run,
          // erase and status steps.
          switch (job)
          {
            case (int)AlgoDioBase.FlowJob.Program:
              operationQueue.Enqueue(new DriverOperation(DriverOperationType.RegionProgram, null, new int[] { 0 }));
              operationQueue.Enqueue(new DriverOperation(DriverOperationType.RegionVerify, null, new int[] { 0 }));
              break;
            case (int)AlgoDioBase.FlowJob.Verify:
              operationQueue.Enqueue(new DriverOperation(DriverOperationType.RegionVerify, null, new int[] { 0 }));
              break;
          }
        }
      }
      else if (type == ExecutionFlowType.Readback)
      {
        Parameters.JobOperation = JobOperation.JN_JobRead;

        // pre-run operations, need to be done all the time for now
        Console.WriteLine(" READ Operation: Add Operation to the Queue: {0}", PreRegionOperations[0].Name);
        operationQueue.Enqueue(new DriverOperation(DriverOperationType.Operation, PreRegionOperations[0], null));

        // Readback with a null or empty region list is an unrecoverable error rather than an empty
        // read.
        if (enabledRegions != null && enabledRegions.Length > 0)
        {
          operationQueue.Enqueue(new DriverOperation(DriverOperationType.RegionRead, null, enabledRegions));
        }
        else
        {
          throw new ViperException(ErrorCodes.UnrecoverableError, "ConstructOperationQueue has been called without a region enabled.");
        }
      }

      // need to run a 'PostRun' for status
      Console.WriteLine(" ********** Add Operations to the Queue: {0}", PostRegionOperations[0].Name);
      // The status read is appended in every flow, including when type is neither Program nor
      // Readback.
      operationQueue.Enqueue(new DriverOperation(DriverOperationType.Operation, PostRegionOperations[0], null));
      
      return operationQueue;
    }
    #endregion

    #region Validation Functionality
    public override bool Validate(ref Collection<DriverValidationError> errors)
    {
      return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
    }
    #endregion
    #endregion
  }
}
