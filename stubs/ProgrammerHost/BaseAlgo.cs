// Stand-in for the programmer SDK's driver foundation (AlgoFoundation and AlgoBase): the driver base
// class, the operation and queue types and the enumerations that the drivers use.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoBase;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoFoundation
{
    public enum ExecutionFlowType { Test, QuickCheckOnly, Program, Readback }

    /// <summary>What the status register step does; the JN_ names are the same values.</summary>
    public enum JobOperation
    {
        Program,
        Verify,
        ReadRegister,
        JN_JobWrite = Program,
        JN_JobVerify = Verify,
        JN_JobRead = ReadRegister,
    }

    public enum DriverOperationType
    {
        CustomUserOperation, Operation, LogicalOperation, EraseMethod,
        BlankCheck, DeviceBlankCheck, RegionBlankCheck, ProtectedAreaMemoryCheck,
        Write, RegionProgram, Verify, RegionVerify, QuickCheck, RegionRead,
    }

    public enum ManufacturerList { Microchip }

    public enum ClockFrequency { ClkFreq25MHz, Hz4M }

    public enum VoltageLevel { Vio3_3V, V180 }

    public interface IRun : IOperation
    {
        void Run();
    }

    public interface IDriverOperationQueue
    {
        Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
    }

    /// <summary>One queued step: an operation to run, or a region step on the listed regions.</summary>
    public class DriverOperation
    {
        public DriverOperation(DriverOperationType type, IOperation operation, int[] regions = null)
        {
            Type = type;
            Operation = operation;
            Regions = regions;
        }

        public DriverOperationType Type { get; }
        public IOperation Operation { get; }
        public int[] Regions { get; }
    }

    public class DriverValidationError
    {
        public DriverValidationError(int code, string message)
        {
            Code = code;
            Message = message;
        }

        public int Code { get; }
        public string Message { get; }
    }

    public class AlgoVersioning
    {
        public AlgoVersioning(string version, string apiVersion)
        {
        }
    }

    public abstract class BaseAlgo
    {
        public string Name { get; set; }
        public string Keywords { get; set; }
        public string DriverFeature { get; set; }
        public DriverReleaseStatus ReleaseStatus { get; set; }
        public int AlgoTypeVersion { get; set; }
        public int Version { get; set; }
        public int AlgoFlavor { get; set; }
        public int DeviceId { get; set; }
        public long DriverId { get; set; }
        public string MemorySize { get; set; }
        public ManufacturerList Manufacturer { get; set; }
        public string DeviceMenuName { get; set; }
        public string PartNamesString { get; set; }
        public List<string> PartNames { get; set; }
        public string DevicePackage { get; set; }
        public string AdapterListString { get; set; }
        public List<string> AdapterIds { get; set; }
        public string[] PinResourceFilter { get; set; }
        public string FootNotes { get; set; }
        public AlgoVersioning AlgoVersioning { get; set; }

        public long NumUserPages { get; set; }
        public int PageSize { get; set; }
        public int BpBits { get; set; }
        public byte StatusRegisterMask { get; set; }
        public byte[] ChipId { get; set; }
        public byte BlankState { get; set; } = 0xFF;
        public int DutId { get; set; }
        public int DataWidth { get; set; }
        public int DataMode { get; set; }
        public ClockFrequency ClockSpeed { get; set; }
        public VoltageLevel IoVoltage { get; set; }
        public int InitTimeoutMs { get; set; }
        public int BusyTimeoutMs { get; set; }
        public int EraseTimeoutMs { get; set; }

        /// <summary>The programming hardware, handed in by the host before Init.</summary>
        public object FpgaApi { get; set; }
        public AlgoFpgaApiv04 FpgaApiV04 { get; set; }

        /// <summary>The user's job and erase choice; left null when nothing is chosen.</summary>
        public Enum JobProcessEnum { get; set; }
        public Enum JobBceProcessEnum { get; set; }

        public FlashOperationCrc32 FlashCrc32 { get; set; }
        public List<FlashOperationCrc32> MemoryRegions { get; } = new List<FlashOperationCrc32>();
        public IRun PowerUp { get; set; }
        public IRun PowerDown { get; set; }
        public IRun EraseOperation { get; set; }
        public List<IRun> PreRegionOperations { get; } = new List<IRun>();
        public List<IRun> PreRegionOperationsSet2 { get; } = new List<IRun>();
        public List<IRun> PostRegionOperations { get; } = new List<IRun>();
        public List<IRun> PostRegionOperationsSet2 { get; } = new List<IRun>();

        public abstract void Init();

        public abstract string CollectDeviceInfo();

        public abstract bool Validate(ref Collection<DriverValidationError> errors);

        protected long CalculateDriverId(int deviceId, int version, int algoTypeVersion, int algoFlavor) =>
            ((long) deviceId << 24) | ((long) version << 16) | ((long) algoTypeVersion << 8) | (long) algoFlavor;

        protected List<string> CreateAdapterListFromAdapterString(string adapters) => SplitList(adapters);

        protected List<string> CreatePartNamesListFromPartNamesString(string partNames) => SplitList(partNames);

        /// <summary>Validates every operation of the lists; true when none of them added an error.</summary>
        protected bool ValidateOperations(ref Collection<DriverValidationError> errors, params List<IRun>[] operationLists)
        {
            var count = errors.Count;
            foreach (var operation in operationLists.SelectMany(list => list))
            {
                operation.Validate(errors);
            }
            return errors.Count == count;
        }

        private static List<string> SplitList(string text) =>
            text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }
}

namespace AlgoBase
{
    public enum JobProcess { Program = 1, Verify }

    public enum JobBceProcess { ErasePlusTest = 1, ErasePlusProgram, EraseOnly, TestOnly }

    public enum DriverReleaseStatus { Released }
}
