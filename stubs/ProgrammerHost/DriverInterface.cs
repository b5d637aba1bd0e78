// Stand-in for the programmer SDK's driver interface and logger namespaces, under the two families of
// names that the drivers import: [Configurable] settings, IOperation and the loggers.
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;

namespace AlbeRo.Viper.DriverInterface.Driver
{
    public enum ConfigurationAccess { Part }

    public enum ConfigurationPresentation { Hexadecimal }

    /// <summary>Marks a driver setting that the host shows under Label and sets from the user's value.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(string label, ConfigurationAccess access, string description,
            ConfigurationPresentation presentation)
        {
            Label = label;
            Presentation = presentation;
        }

        public string Label { get; }
        public ConfigurationPresentation Presentation { get; }
    }
}

namespace DataIO.Viper.DriverInterface.Driver
{
    public interface IOperation
    {
        bool Enabled { get; }
        string Name { get; }
        bool Validate(Collection<DriverValidationError> errors);
    }
}

namespace AlbeRo.Logger
{
    public class FENBENOLogger
    {
        public void Info(string message) => Console.WriteLine(message);
    }

    public static class FENBENOLogManager
    {
        public static FENBENOLogger GetCurrentClassLogger() => new FENBENOLogger();
    }
}

namespace DataIO.Logger
{
    public class DAIOLogger
    {
    }

    public static class DAIOLogManager
    {
        public static DAIOLogger GetCurrentClassLogger() => new DAIOLogger();
    }
}
