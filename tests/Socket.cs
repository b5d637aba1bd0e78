using System;
using System.Linq;
using AlgoApi;
using AlgoFoundation;
using ProgrammerHost;

namespace Tests
{
    /// <summary>A driver loaded by the host, with a blank chip of the given part in the socket.</summary>
    public class Socket
    {
        public const string StatusRegister = "Status Register (Bit: 7-0)";

        public Socket(BaseAlgo driver, BaseAlgo chipPart = null)
        {
            chipPart ??= driver;
            Chip = new AlgoFpgaApiv04(chipPart.ChipId, (int) (chipPart.NumUserPages * chipPart.PageSize));
            Host = new JobRunner(driver, Chip) { Report = _ => { } };
        }

        public AlgoFpgaApiv04 Chip { get; }
        public JobRunner Host { get; }

        public static byte[] Image(int length, int seed) => Enumerable.Range(0, length).Select(i => (byte) (i * seed)).ToArray();

        /// <summary>The queue that the driver builds, one word a step: its operation or its type.</summary>
        public string Steps(ExecutionFlowType flow, Enum job, Enum erase, int[] regions)
        {
            Host.Driver.JobProcessEnum = job;
            Host.Driver.JobBceProcessEnum = erase;
            return string.Join(" ", ((IDriverOperationQueue) Host.Driver).ConstructOperationQueue(flow, regions)
                .Select(step => step.Operation?.GetType().Name.Replace("AlgoSST25", "") ?? step.Type.ToString()));
        }
    }
}
