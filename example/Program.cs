// The start: does the programmer host's part with one driver of this plug-in, on the stand-in
// hardware with a simulated chip in its socket, and runs the given jobs in a row on that chip.
using System;
using System.IO;
using System.Linq;
using AlgoApi;
using AlgoBase;
using AlgoDioBase;
using AlgoFoundation;
using AlgoMctSST25;
using AlgoMctSST25.AlgoSST25WF;
using ProgrammerHost;
using ViperExceptions;

const string StatusRegisterLabel = "Status Register (Bit: 7-0)";

// The --chip pair may sit anywhere among the arguments. For example, "AlgoSST25 a.bin 0 none
// Program --chip AlgoSST25WF" gives chipPart "AlgoSST25WF" and leaves the five other arguments as
// rest. A trailing "--chip" with no value leaves chipPart null.
var chipAt = Array.IndexOf(args, "--chip");
var chipPart = chipAt >= 0 && chipAt + 1 < args.Length ? args[chipAt + 1] : null;
var rest = chipAt >= 0 ? args.Take(chipAt).Concat(args.Skip(chipAt + 2)).ToArray() : args;
// Five positional arguments are needed: driver, image, status register, regions and at least one
// job spec.
if (rest.Length < 5)
{
    Console.WriteLine("usage: <AlgoSST25|AlgoSST25WF> <image file> <status register, hex> <regions: 0 or none> " +
                      "<flow[:job[:erase choice[:image file]]]>... [--chip <AlgoSST25|AlgoSST25WF>]");
    return 2;
}

try
{
    var driver = CreateDriver(rest[0]);
    // Without --chip the socket holds the driver's own part; otherwise the chip's ID and size come
    // from the other driver.
    var chip = chipPart == null ? driver : CreateDriver(chipPart);
    var hardware = new AlgoFpgaApiv04(chip.ChipId, (int) (chip.NumUserPages * chip.PageSize));
    var image = File.ReadAllBytes(rest[1]);
    // "none" enables no region, and "0,1" gives [0, 1]; a non-number throws FormatException, which
    // the general catch reports.
    var regions = rest[3] == "none" ? Array.Empty<int>() : rest[3].Split(',').Select(int.Parse).ToArray();
    // Job and erase names are parsed against JobProcess and JobBceProcess only for AlgoSST25; any
    // other driver parses both from FlowJob.
    var (jobType, eraseType) = driver is AlgoSST25 ? (typeof(JobProcess), typeof(JobBceProcess)) : (typeof(FlowJob), typeof(FlowJob));

    var runner = new JobRunner(driver, hardware);
    Console.WriteLine($"{driver.DeviceMenuName} driver, chip {chip.DeviceMenuName} in the socket");
    Console.WriteLine($"Device info: {driver.CollectDeviceInfo()}");
    // This follows the runner's construction, which sets FpgaApi and calls Init before any setting
    // is looked up.
    runner.SetConfigurable(StatusRegisterLabel, rest[2]);

    foreach (var spec in rest.Skip(4))
    {
        // "Program:Program:ErasePlusProgram:b.bin" gives flow Program, job Program, erase
        // ErasePlusProgram and image b.bin. A missing, empty or "none" field gives null.
        var parts = spec.Split(':');
        var flow = Enum.Parse<ExecutionFlowType>(parts[0]);
        Enum Choice(int field, Type type) =>
            parts.Length > field && parts[field] is not ("" or "none") ? (Enum) Enum.Parse(type, parts[field]) : null;
        var (job, erase) = (Choice(1, jobType), Choice(2, eraseType));
        var jobImage = parts.Length > 3 ? File.ReadAllBytes(parts[3]) : image;
        Console.WriteLine($"== Job {spec}");
        // A Validate refusal stops all later jobs. A failing step throws instead, so the catches
        // below handle it.
        if (!runner.Run(flow, job, erase, regions, jobImage))
        {
            return 1;
        }
        Console.WriteLine($"Status register after the job: 0x{runner.GetConfigurable(StatusRegisterLabel):X2}");
        // ReadData is set only by a RegionRead step, and each read job overwrites the same
        // readback file.
        if (runner.ReadData != null)
        {
            File.WriteAllBytes(rest[1] + ".readback", runner.ReadData);
            Console.WriteLine($"Read {runner.ReadData.Length} bytes into {rest[1]}.readback");
        }
    }
    return 0;
}
catch (ViperException e)
{
    Console.WriteLine($"Error {e.ErrorCode}: {e.Message}");
    return 1;
}
catch (Exception e)
{
    Console.WriteLine($"Error: {e.Message}");
    return 1;
}

static BaseAlgo CreateDriver(string part) => part switch
{
    "AlgoSST25" => new AlgoSST25(),
    "AlgoSST25WF" => new AlgoSST25WF(),
    _ => throw new ArgumentException($"Unknown driver \"{part}\": AlgoSST25 or AlgoSST25WF"),
};
