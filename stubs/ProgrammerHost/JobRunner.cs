// Stand-in for the programmer host's job runner: it does what the host does with a loaded driver,
// from handing it the hardware to running the queue of one job against the chip in the socket.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoApi;
using AlgoFoundation;

namespace ProgrammerHost
{
    public class JobRunner
    {
        public JobRunner(BaseAlgo driver, AlgoFpgaApiv04 hardware)
        {
            Driver = driver;
            Driver.FpgaApi = hardware;
            Driver.Init();
        }

        public BaseAlgo Driver { get; }

        /// <summary>Where each queued step and its outcome is told.</summary>
        public Action<string> Report { get; set; } = Console.WriteLine;

        /// <summary>Validate's errors of the last Run.</summary>
        public Collection<DriverValidationError> Errors { get; private set; }

        /// <summary>The region data that the last Run's RegionRead step handed back.</summary>
        public byte[] ReadData { get; private set; }

        /// <summary>Sets the [Configurable] value shown under label, as a settings page does.</summary>
        public void SetConfigurable(string label, string value)
        {
            var (operation, property, attribute) = FindConfigurable(label);
            var number = attribute.Presentation == ConfigurationPresentation.Hexadecimal
                ? Convert.ToInt64(value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? value[2..] : value, 16)
                : long.Parse(value);
            property.SetValue(operation, Convert.ChangeType(number, property.PropertyType));
        }

        public object GetConfigurable(string label)
        {
            var (operation, property, _) = FindConfigurable(label);
            return property.GetValue(operation);
        }

        /// <summary>Runs one job: Validate, the queue for flow and regions, then power up, each step and
        /// power down. Returns false, with Errors set, when Validate refuses the settings.</summary>
        public bool Run(ExecutionFlowType flow, Enum job, Enum erase, int[] enabledRegions, byte[] image)
        {
            Driver.JobProcessEnum = job;
            Driver.JobBceProcessEnum = erase;
            Errors = new Collection<DriverValidationError>();
            ReadData = null;
            var errors = Errors;
            Driver.Validate(ref errors);
            if (Errors.Count > 0)
            {
                foreach (var error in Errors)
                {
                    Report($"Validate error {error.Code}: {error.Message}");
                }
                return false;
            }

            var queue = ((IDriverOperationQueue) Driver).ConstructOperationQueue(flow, enabledRegions);
            Driver.PowerUp.Run();
            try
            {
                foreach (var step in queue)
                {
                    var name = step.Operation?.Name ?? string.Join(",", step.Regions.Select(i => Driver.MemoryRegions[i].Name));
                    Report($"{step.Type} ({name})");
                    Execute(step, image);
                    Report("  -> OK");
                }
            }
            catch (Exception e)
            {
                Report($"  -> FAILED: {e.Message}");
                throw;
            }
            finally
            {
                Driver.PowerDown.Run();
            }
            return true;
        }

        private void Execute(DriverOperation step, byte[] image)
        {
            if (step.Operation != null)
            {
                ((IRun) step.Operation).Run();
                return;
            }
            foreach (var region in step.Regions.Select(i => Driver.MemoryRegions[i]))
            {
                switch (step.Type)
                {
                    case DriverOperationType.Write:
                    case DriverOperationType.RegionProgram:
                        region.Program(image);
                        break;
                    case DriverOperationType.Verify:
                    case DriverOperationType.RegionVerify:
                        region.Verify(image);
                        break;
                    case DriverOperationType.BlankCheck:
                    case DriverOperationType.DeviceBlankCheck:
                    case DriverOperationType.RegionBlankCheck:
                        region.BlankCheck();
                        break;
                    case DriverOperationType.ProtectedAreaMemoryCheck:
                        region.CheckProtectedArea(Driver.BpBits);
                        break;
                    case DriverOperationType.QuickCheck:
                        region.QuickCheck(image);
                        break;
                    case DriverOperationType.RegionRead:
                        ReadData = region.Read();
                        break;
                }
            }
        }

        private (object, PropertyInfo, ConfigurableAttribute) FindConfigurable(string label)
        {
            var found = Driver.PreRegionOperations.Concat(Driver.PostRegionOperations)
                .SelectMany(operation => operation.GetType().GetProperties()
                    .Select(property => (operation, property, property.GetCustomAttribute<ConfigurableAttribute>())))
                .FirstOrDefault(candidate => candidate.Item3?.Label == label);
            return found.Item3 != null ? found : throw new ArgumentException($"The driver has no setting \"{label}\"");
        }
    }
}
