// Stand-in for the platform's message bus library: an in-process bus, one per process, and the
// service base class that the service host loads. Written from the callers in src/.
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace NationalInstruments.Skyline.MessageBus.Interfaces
{
    public interface ITraceLogger
    {
        TracePoint MakeTracePoint(string name);
        void Log(TracePoint tracePoint, string format, params object[] args);
        void Error(string format, params object[] args);
        void Error(Error error);
    }
}

namespace NationalInstruments.Skyline.MessageBus
{
    public class GenericMessage
    {
    }

    /// <summary>The reply to a request: the request's type name and the error, if any.</summary>
    public class GenericResponse : GenericMessage
    {
        public GenericResponse(GenericMessage request, Error error = null)
        {
            Request = request.GetType().Name;
            Error = error;
        }

        public string Request { get; }
        public Error Error { get; }
    }

    public class ErrorCode
    {
        public string Group { get; private set; }
        public string Name { get; private set; }

        public static ErrorCode Register(string group, string name) => new ErrorCode { Group = group, Name = name };

        public override string ToString() => Group + "." + Name;
    }

    public class Error
    {
        public Error(ErrorCode code, string argument = null)
        {
            Code = code;
            Argument = argument;
        }

        public ErrorCode Code { get; }
        public string Argument { get; }

        public override string ToString() => Argument is null ? Code.ToString() : Code + ": " + Argument;
    }

    public class TracePoint
    {
        public string Name { get; set; }
    }

    /// <summary>Writes the trace to standard error.</summary>
    public class TraceLogger : ITraceLogger
    {
        public TracePoint MakeTracePoint(string name) => new TracePoint { Name = name };

        public void Log(TracePoint tracePoint, string format, params object[] args) =>
            Console.Error.WriteLine(tracePoint.Name + ": " + (args.Length == 0 ? format : string.Format(format, args)));

        public void Error(string format, params object[] args) => Log(MakeTracePoint("Error"), format, args);

        public void Error(Error error) => Log(MakeTracePoint("Error"), error.ToString());
    }

    /// <summary>
    /// Delivers each message to the callbacks registered for its type, one at a time; what a
    /// service publishes goes to whatever the host attached to <see cref="Published"/>.
    /// </summary>
    public static class Bus
    {
        private static readonly List<(Type Type, Action<GenericMessage> Callback, object Owner)> Subscriptions = new();

        public static event Action<GenericMessage> Published;

        public static void Subscribe(Type type, Action<GenericMessage> callback, object owner)
        {
            lock (Subscriptions)
            {
                Subscriptions.Add((type, callback, owner));
            }
        }

        public static void Unsubscribe(object owner)
        {
            lock (Subscriptions)
            {
                Subscriptions.RemoveAll(s => s.Owner == owner);
            }
        }

        public static Type Find(string typeName)
        {
            lock (Subscriptions)
            {
                return Subscriptions.FirstOrDefault(s => s.Type.Name == typeName).Type;
            }
        }

        public static void Deliver(GenericMessage message)
        {
            lock (Subscriptions)
            {
                foreach (var subscription in Subscriptions.Where(s => s.Type == message.GetType()).ToList())
                {
                    try
                    {
                        subscription.Callback(message);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("Error: " + e);
                    }
                }
            }
        }

        public static void Publish(GenericMessage message) => Published?.Invoke(message);
    }

    public class ManagedServiceBuilder
    {
        public ManagedServiceBuilder(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public bool NoConfigurationRequest { get; set; } = true;
        public List<string> ConfigurationSections { get; set; } = new();
    }

    public abstract class ManagedServiceBase : IDisposable
    {
        private readonly ManagedServiceBuilder _builder;

        protected ManagedServiceBase(ManagedServiceBuilder builder, ManualResetEvent shutdownEvent)
        {
            _builder = builder;
        }

        protected ITraceLogger TraceLogger { get; } = new TraceLogger();

        protected void RegisterWorkSubscriberCallback(Type type, Action<GenericMessage> callback) => Bus.Subscribe(type, callback, this);

        protected void RegisterInstanceSubscriberCallback(Type type, Action<GenericMessage> callback) => Bus.Subscribe(type, callback, this);

        /// <summary>
        /// Reads the builder's configuration sections from the configuration store and goes live
        /// only when the service takes them without an error.
        /// </summary>
        protected void Initialize()
        {
            var error = _builder.NoConfigurationRequest ? null : TrySetConfiguration(ConfigurationManagerService.Read(_builder.ConfigurationSections));
            if (error is null)
            {
                GoLive();
            }
            else
            {
                TraceLogger.Error(error);
            }
        }

        protected virtual Error TrySetConfiguration(List<SectionKeyValues> sections) => null;

        protected virtual void GoLive() => TraceLogger.Log(TraceLogger.MakeTracePoint("Info"), _builder.Name + " is live");

        protected void PublishGenericResponse(GenericMessage request, Error error = null) => Bus.Publish(new GenericResponse(request, error));

        protected void PublishResponse(GenericMessage response) => Bus.Publish(response);

        protected void PublishRoutedMessage(GenericMessage message) => Bus.Publish(message);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) => Bus.Unsubscribe(this);
    }
}
