using System;
using System.Linq;
using AlgoApi;
using AlgoBase;
using AlgoFoundation;
using AlgoMctSST25;
using ProgrammerHost;

namespace Tests
{
    public class AlgoSST25Tests
    {
        private const string StatusRegister = "Status Register (Bit: 7-0)";
        private static readonly byte[] Image = Enumerable.Range(0, 40000).Select(i => (byte) (i * 7)).ToArray();

        private readonly AlgoFpgaApiv04 _chip;
        private readonly JobRunner _host;

        public AlgoSST25Tests()
        {
            var driver = new AlgoSST25();
            _chip = new AlgoFpgaApiv04(driver.ChipId, 65536);
            _host = new JobRunner(driver, _chip) { Report = _ => { } };
        }

        [Fact]
        public void ProgramLeavesTheImageOnTheChip()
        {
            _host.SetConfigurable(StatusRegister, "0");

            Assert.True(_host.Run(ExecutionFlowType.Test, JobProcess.Program, JobBceProcess.ErasePlusProgram, new[] {0}, Image));

            Assert.Equal(Image, _chip.Memory.Take(Image.Length));
            Assert.All(_chip.Memory.Skip(Image.Length), b => Assert.Equal(0xFF, b));
        }
    }
}
