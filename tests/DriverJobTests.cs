/*
 * Shared base for both drivers' test classes: the constructor stores each driver's values, builds
 * a patterned image, and starts a host on a chip sized from the driver's own part. Run passes a
 * flow, a job and an erase choice to the host, defaulting to region 0 and that image.
 * ProgramProtected is the setup most tests begin with, and Steps asks the driver for its operation
 * queue without running it. The four tests here run once for each derived class, with that class's
 * values.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoFoundation;
using ProgrammerHost;
using ViperExceptions;

namespace Tests
{
    /// <summary>The jobs that both drivers share, run by the host's part on a blank chip of the driver's
    /// part; each driver's class gives its part's values and adds its own jobs.</summary>
    public abstract class DriverJobTests<TJob, TErase> where TJob : struct, Enum where TErase : struct, Enum
    {
        /// <summary>
        /// Key of the status register configurable, read and written through the host.
        /// </summary>
        protected const string StatusRegister = "Status Register (Bit: 7-0)";
        /// <summary>
        /// The default region list: region 0 only.
        /// </summary>
        protected static readonly int[] Flash = {0};

        /// <summary>
        /// Builds a second driver for the ID mismatch test, which needs its own chip.
        /// </summary>
        private readonly Func<BaseAlgo> _createDriver;
        /// <summary>
        /// Part whose ID and size build the chip that must fail the ID check.
        /// </summary>
        private readonly BaseAlgo _otherPart;
        private readonly ExecutionFlowType _programFlow;
        private readonly (TJob Program, TJob Verify, TErase Erase) _choices;
        private readonly (string Protected, string OutOfMask) _values;
        /// <summary>
        /// Opcodes that the program test expects to find among the chip's commands.
        /// </summary>
        private readonly byte[] _opcodes;

        protected DriverJobTests(Func<BaseAlgo> createDriver, BaseAlgo otherPart, int imageLength, ExecutionFlowType programFlow,
            (TJob, TJob, TErase) choices, (string, string) values, params byte[] opcodes)
        {
            (_createDriver, _otherPart, _programFlow, _choices, _values, _opcodes) =
                (createDriver, otherPart, programFlow, choices, values, opcodes);
            // Byte i is i × 7 truncated to a byte, so the pattern repeats every 256 bytes; for
            // example, byte 37 is 259, which becomes 3.
            Image = Enumerable.Range(0, imageLength).Select(i => (byte) (i * 7)).ToArray();
            (Chip, Host) = Start(createDriver(), null);
        }

        protected byte[] Image { get; }
        protected AlgoFpgaApiv04 Chip { get; }
        protected JobRunner Host { get; }

        protected static (AlgoFpgaApiv04, JobRunner) Start(BaseAlgo driver, BaseAlgo chipPart)
        {
            // With no part given, the chip matches the driver, so the ID check passes.
            chipPart ??= driver;
            // Size in bytes is NumUserPages × PageSize, cast to int.
            var chip = new AlgoFpgaApiv04(chipPart.ChipId, (int) (chipPart.NumUserPages * chipPart.PageSize));
            return (chip, new JobRunner(driver, chip) { Report = _ => { } });
        }

        /// <summary>
        /// A null job or erase boxes to a null Enum, so the host receives no choice for it.
        /// </summary>
        protected bool Run(ExecutionFlowType flow, TJob? job, TErase? erase, byte[] image = null, int[] regions = null) =>
            Host.Run(flow, (Enum) job, (Enum) erase, regions ?? Flash, image ?? Image);

        /// <summary>A Program job that erases first and leaves the chip protected.</summary>
        protected void ProgramProtected()
        {
            // Configures the protected value first, so the program job writes it to the chip.
            Host.SetConfigurable(StatusRegister, _values.Protected);
            Assert.True(Run(_programFlow, _choices.Program, _choices.Erase));
        }

        /// <summary>The queue that the driver builds, one word a step: its operation or its type.</summary>
        protected string Steps(ExecutionFlowType flow, TJob? job, TErase? erase)
        {
            Host.Driver.JobProcessEnum = (Enum) job;
            Host.Driver.JobBceProcessEnum = (Enum) erase;
            // Strips "AlgoSST25" from operation type names, so that, for example, AlgoSST25WFErase
            // reads WFErase; a step with no operation shows its type instead.
            return string.Join(" ", ((IDriverOperationQueue) Host.Driver).ConstructOperationQueue(flow, Flash)
                .Select(step => step.Operation?.GetType().Name.Replace("AlgoSST25", "") ?? step.Type.ToString()));
        }

        [Fact]
        public void ValidateTakesOnlyTheMaskBits()
        {
            Host.SetConfigurable(StatusRegister, _values.OutOfMask);
            // The out-of-mask value fails validation with a single error coded 200, and no command
            // reaches the chip.
            Assert.False(Run(_programFlow, _choices.Program, _choices.Erase));
            Assert.Equal(200, Assert.Single(Host.Errors).Code);
            Assert.Empty(Chip.Commands);

            Host.SetConfigurable(StatusRegister, _values.Protected);
            var errors = new Collection<DriverValidationError>();
            // With the protected value, Validate reports no errors.
            Host.Driver.Validate(ref errors);
            Assert.Empty(errors);
        }

        [Fact]
        public void ProgramLeavesTheImageAndTheStatusRegisterOnTheChip()
        {
            ProgramProtected();
            // The second run must erase what the first run wrote before programming again.
            ProgramProtected();

            Assert.Equal(Image, Chip.Memory.Take(Image.Length));
            Assert.All(Chip.Memory.Skip(Image.Length), b => Assert.Equal(0xFF, b));
            // The configured hex string, parsed in base 16, must now be the chip's status
            // register.
            Assert.Equal(Convert.ToByte(_values.Protected, 16), Chip.StatusRegister);
            Assert.Superset(_opcodes.Append((byte) 0x02).ToHashSet(), Chip.Commands.Select(c => c.Opcode).ToHashSet());
        }

        [Fact]
        public void VerifyComparesTheChipWithTheImage()
        {
            ProgramProtected();
            Chip.StatusRegister |= 0x03; // busy and write-enable, outside the usable bits
            // Verify still passes with those bits set.
            Assert.True(Run(_programFlow, _choices.Verify, null));

            var changed = Image.ToArray();
            // Byte 30000 is 0x7530, the address the error message must name.
            changed[30000] ^= 1;
            var e = Assert.Throws<ViperException>(() => Run(_programFlow, _choices.Verify, null, changed));
            Assert.Equal(ErrorCodes.SPI_VERIFY_FAILED, e.ErrorCode);
            Assert.Contains("at address 0x7530", e.Message);
        }

        [Fact]
        public void IdCheckFailsOnAnotherChip()
        {
            // Builds a chip from the other part, so its ID cannot match this driver.
            var (chip, host) = Start(_createDriver(), _otherPart);
            host.SetConfigurable(StatusRegister, "0");
            var e = Assert.Throws<ViperException>(() =>
                host.Run(_programFlow, _choices.Program, _choices.Erase, Flash, Image));
            Assert.Equal(ErrorCodes.SPI_ID_ERROR, e.ErrorCode);
            // The message must show the other part's first two ID bytes, formatted by the chip.
            Assert.Contains($"From Chip: {chip.CreateStringFromBuffer("", _otherPart.ChipId.Take(2).ToArray())}", e.Message);
            // The failed ID check leaves every byte erased.
            Assert.All(chip.Memory, b => Assert.Equal(0xFF, b));
        }
    }
}
