#region Using Directives
using System;
using System.Collections.ObjectModel;
using Newtonsoft.Json;

using AlgoFoundation;
using AlgoDioBase;
using AlgoApi;
using ViperExceptions;
using DataIO.Logger;

using DataIO.Viper.DriverInterface.Driver;
using System.Security.Permissions;
#endregion

namespace AlgoMctSST25.AlgoSST25WF
{
  /// <summary>
  /// Erases the whole array, choosing 4K sector erase or 64K block erase from the page count.
  /// </summary>
  [Serializable]
  public class AlgoSST25WFErase : IRun, IOperation
  {
  #region Data Members
    ////////////////////////////////////////////////
    //                  Data Members              //
    ////////////////////////////////////////////////
    #region Data Members
    private AlgoFpgaApiv04 _apiV04;
    private StdSpiAlgorithmSettings _parms;
    #endregion

    #region Properties
    public bool Optional { get { return false; } }
    private bool _enabled = true;
    public bool Enabled { get { return _enabled; } set { _enabled = value; } }
    /// <summary>
    /// Name is constant text and does not change with the erase method used.
    /// </summary>
    public string Name { get { return "Device Initialization, Read Device Configuration Information"; } }
    public bool ModifiesDevice { get { return true; } }
    public bool RunSerial { get { return false; } }
    #endregion

  #endregion

    #region Logging
    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    #endregion

  #region Construction & Destruction

    public AlgoSST25WFErase(AlgoFpgaApiv04 apiV04, StdSpiAlgorithmSettings parms)
    {
      _apiV04 = apiV04;
      _parms = parms;
    }

  #endregion Construction & Destruction

  #region Functionality

    public void Run()
    {
      SQspiCommandParameters sectorErase;
            
      // Up to 256 pages (64KB) the 4K sector erase path is used.
      if (_parms.NumUserPages <= 256L)
      {
        sectorErase = new SQspiCommandParameters(
          "Erase Command - 4K",         // CommandName
          0x20,                         // CmdPhases               4K sector erase
          1, 1, 1, 3,                   // CmdQuadCfg, DataQuadCfg, AddrQuadCfg, DataAddrQuadCfg
          0, 0, 5, 6,                   // DataSize(Phase) and ModePhase=0; Data-5, Config LN-6
          0xFFFFFFFE, 0x0,              // PollLine mask and match
          0xFFffffff);                  // Timeout

        // Loop limit is NumUserPages / 16 while stepping by 16; with 256 pages the bound is 16, so
        // it runs once at address 0 and erases 16 sectors of 4096 bytes = 64KB.
        for (uint sector = 0; sector < _parms.NumUserPages / 16; sector += 16)
        {
          // The address is built from the sector index times the sector size.
          uint sectorEraseAddress = sector * 4096;

          _apiV04.EraseDevice(sectorErase,            // Flash Erase command structure
            16,                                       // Sectors to be erased per command cycle
            4096,                                     // Size of a sector - 4K
            sectorEraseAddress,                       // Specify Start address for an erase cycle
            4096);                                    // Interval between two consecutive erases in continuous erase
          // Each erase call is followed by a wait of up to 20000 ms; a failure stops the whole
          // erase at that address.
          spiApiResponse ret = _apiV04.EndVerifyData(20000);
          if (ret.Fail)
          {
            throw new ViperException(ErrorCodes.EraseDeviceError, String.Format(" {0} at address 0x{1:X} - status 0x{2:X8} ", ret.ResponseString, sectorEraseAddress, ret.ResponseValue));
          }
        }
      }
      else
      {
        // number of 64k blocks erased per call
        uint eraseCountPerCall = 16;

        // small devices erase all their blocks in one call
        if (_parms.NumUserPages <= 2048L)
        {
          // For this part: 2048 / 256 = 8 blocks of 64KB, all done in one call, so the loop body
          // runs once.
          eraseCountPerCall = (uint)(_parms.NumUserPages / 256L);
        }

        SQspiCommandParameters blockErase64k = new SQspiCommandParameters(
          "Block Erase Command - 64K",  // CommandName
          0xD8,                         // CmdPhases
          1, 1, 1, 3,                   // CmdQuadCfg, DataQuadCfg, AddrQuadCfg, DataAddrQuadCfg - 1,1,1,Quad24
          0, 0,                         // Data, Mode: phase
          5,                            // PollMask
          6,                            // PollMatch
          0xFFFFFFFE, 0x00,             // Mask, Match
          0xFFFFFFFF);                  // Timeout

        // The bound is the number of 64KB blocks (pages / 256); for devices over 2048 pages each
        // call erases 16 blocks (1MB).
        for (uint block = 0; block < _parms.NumUserPages / 256; block += eraseCountPerCall)
        {
          // Block address = block index * 65536, e.g. index 16 gives 0x100000.
          uint blockEraseAddress = block * 65536;

          // perform the erase on the 64k blocks
          _apiV04.EraseDevice(blockErase64k, eraseCountPerCall, 65536, blockEraseAddress, 65536);

          // If we fail, then this will throw an exception.
          spiApiResponse ret = _apiV04.EndVerifyData(20000);
          if (ret.Fail)
          {
            throw new ViperException(ErrorCodes.EraseDeviceError, String.Format(" {0} at address 0x{1:X} ", ret.ResponseString, blockEraseAddress));
          }
        }
      }
    }

#endregion

  #region IOperation & IRun pass through functionality (must return false)

    /// <summary>
    /// These IOperation/IRun members return false or null; erasing is done only through Run.
    /// </summary>
    public bool Validate(Collection<DriverValidationError> errors)
    {
      return false;
    }

    public virtual bool Test(Collection<DriverValidationError> errors)
    {
      return false;
    }

    public byte[] GetData(byte[] dat)
    {
      return null;
    }

    public byte[] PutData(byte[] dat)
    {
      return null;
    }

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
