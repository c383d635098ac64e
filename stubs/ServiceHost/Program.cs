// Stand-in for the platform's service host: composes the ManagedServiceBase exports with MEF,
// creates those whose "Option" is among the arguments, and joins standard input and output to the
// in-process bus, a line per message: the type's name, a space, the message as JSON. It answers a
// timer registration as the platform's timer service would.
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.TimerMessages;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Threading;

var timers = new List<Timer>();
Bus.Published += message =>
{
    Console.WriteLine(message.GetType().Name + " " + JsonConvert.SerializeObject(message));
    if (message is TimerRegisterCallbackRoutedMessage timer)
    {
        timers.Add(new Timer(_ => Bus.Deliver(new TimerCallbackResponseRoutedMessage()), null, TimeSpan.FromMinutes(timer.Minutes), Timeout.InfiniteTimeSpan));
    }
};

var shutdownEvent = new ManualResetEvent(false);
var container = new CompositionContainer(new DirectoryCatalog(AppContext.BaseDirectory, "AuditTrail.dll"));
container.ComposeExportedValue(shutdownEvent);
var services = container.GetExports<ManagedServiceBase, IDictionary<string, object>>()
    .Where(export => args.Contains(export.Metadata["Option"])).Select(export => export.Value).ToList();

string line;
while ((line = Console.ReadLine()) != null)
{
    var parts = line.Split(' ', 2);
    var type = Bus.Find(parts[0]);
    if (type is null)
    {
        Console.Error.WriteLine("No service takes " + parts[0]);
        continue;
    }

    Bus.Deliver((GenericMessage)JsonConvert.DeserializeObject(parts.Length > 1 ? parts[1] : "{}", type));
}

shutdownEvent.Set();
services.ForEach(service => service.Dispose());
