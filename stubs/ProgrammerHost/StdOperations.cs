// Stand-in for the programmer SDK's standard SPI settings and steps (AlgoEvroliaBase, AlgoDioBase and
// their StdOperations): power up and down of the socket, and the standard JEDEC ID check.
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoFoundation;
using ViperExceptions;

namespace AlgoEvroliaBase
{
    public class StdSpiAlgorithmSettings
    {
        public int DutId { get; set; }
        public int PageSize { get; set; }
        public long NumUserPages { get; set; }
        public ClockFrequency ClockSpeed { get; set; }
        public int DataWidth { get; set; }
        public int DataMode { get; set; }
        public VoltageLevel IoVoltage { get; set; }
        public int InitTimeoutMs { get; set; }
        public int BusyTimeoutMs { get; set; }
        public int EraseTimeoutMs { get; set; }
        public byte[] ChipId { get; set; }
        public byte BlankState { get; set; }
        public byte StatusRegisterMask { get; set; }
        public JobOperation JobOperation { get; set; }
    }
}

namespace AlgoEvroliaBase.StdOperations
{
    /// <summary>A standard step: enabled, nothing to validate.</summary>
    public abstract class StdOperation : IRun
    {
        protected StdOperation(AlgoFpgaApiv04 apiV04, StdSpiAlgorithmSettings parms)
        {
            ApiV04 = apiV04;
            Parms = parms;
        }

        protected AlgoFpgaApiv04 ApiV04 { get; }
        protected StdSpiAlgorithmSettings Parms { get; }
        public bool Enabled { get; set; } = true;
        public abstract string Name { get; }

        public abstract void Run();

        public bool Validate(Collection<DriverValidationError> errors) => false;
    }

    public class PowerUpOperation : StdOperation
    {
        public PowerUpOperation(AlgoFpgaApiv04 apiV04, StdSpiAlgorithmSettings parms) : base(apiV04, parms)
        {
        }

        public override string Name => "Power Up";

        public override void Run() => ApiV04.SetPower(true);
    }

    public class PowerDownOperation : StdOperation
    {
        public PowerDownOperation(AlgoFpgaApiv04 apiV04, StdSpiAlgorithmSettings parms) : base(apiV04, parms)
        {
        }

        public override string Name => "Power Down";

        public override void Run() => ApiV04.SetPower(false);
    }
}

namespace AlgoDioBase
{
    public class StdSpiAlgorithmSettings : AlgoEvroliaBase.StdSpiAlgorithmSettings
    {
    }

    /// <summary>The job (Program, Verify) and the erase choice (BCE...) of the WF family.</summary>
    public enum FlowJob { Program = 1, Verify, BCE, BCE_Erase, BCE_Retry, BCE_BlankCheck }
}

namespace AlgoDioBase.StdOperations
{
    using AlgoEvroliaBase.StdOperations;

    public class PowerUpOperation : AlgoEvroliaBase.StdOperations.PowerUpOperation
    {
        public PowerUpOperation(AlgoFpgaApiv04 apiV04, StdSpiAlgorithmSettings parms) : base(apiV04, parms)
        {
        }
    }

    public class PowerDownOperation : AlgoEvroliaBase.StdOperations.PowerDownOperation
    {
        public PowerDownOperation(AlgoFpgaApiv04 apiV04, StdSpiAlgorithmSettings parms) : base(apiV04, parms)
        {
        }
    }

    /// <summary>The standard JEDEC ID check: 0x9F, ChipId.Length bytes, compared with ChipId.</summary>
    public class IdCheckOperation : StdOperation
    {
        public IdCheckOperation(AlgoFpgaApiv04 apiV04, StdSpiAlgorithmSettings parms) : base(apiV04, parms)
        {
        }

        public override string Name => "ID Check";

        public override void Run()
        {
            var readId = new SQspiCommandParameters("Read JEDEC ID", 0x9F, 1, 1, 1, 0, 0, 0);
            var res = ApiV04.ReadDataFifo(readId, 0, 1, (uint) Parms.ChipId.Length, out var data);
            if (res.Fail || !data.SequenceEqual(Parms.ChipId))
            {
                throw new ViperException(ErrorCodes.SPI_ID_ERROR,
                    $"Device ID Error - {ApiV04.CreateStringFromBuffer("Expected: ", Parms.ChipId)} - " +
                    $"{ApiV04.CreateStringFromBuffer("From Chip: ", data)} {(res.Fail ? res.ResponseString : "")}");
            }
        }
    }
}
