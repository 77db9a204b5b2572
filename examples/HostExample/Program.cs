// The host's part: loads the email trigger as the BelveNex platform would and runs it.
// Usage: HostExample <settings.xml>, a file holding one markup element, the trigger's saved settings.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using BelveNex.Constructs.v11;
using BelveNex.Triggers.Email.Core;

namespace BelveNex.Examples
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exit code 2 reports a wrong argument count before anything is loaded.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: HostExample <settings.xml>");
                return 2;
            }
            XElement markup = XElement.Load(args[0]);
            // The root element's local name picks the trigger: Single throws unless exactly one
            // type in the trigger assembly carries a TriggerAttribute with that name.
            Type triggerType = Assembly.Load("BelveNex.Triggers.Email").GetTypes()
                .Single(t => t.GetCustomAttribute<TriggerAttribute>()?.Name == markup.Name.LocalName);
            TriggerAttribute attribute = triggerType.GetCustomAttribute<TriggerAttribute>();
            var trigger = (Trigger)Activator.CreateInstance(triggerType);
            var binder = (IBinder)Activator.CreateInstance(attribute.Binder);
            var construct = (EmailTriggerConstruct)Activator.CreateInstance(attribute.Construct);
            // The binder reads the markup and then writes its values into the construct; the
            // watcher and the polling delay read only the construct, so this order is needed.
            binder.Load(new AmlMarkup(markup));
            binder.Save(construct);
            Console.WriteLine(trigger.Title);
            Console.WriteLine(trigger.GetSummary(binder));

            var watcher = new EmailWatcher(construct);
            while (true)
            {
                // PollingInterval is in seconds, so 30 sleeps 30000 ms; the first poll also waits
                // one full interval.
                Thread.Sleep(construct.PollingInterval * 1000);
                // A failed poll is only reported. EmailWatcher leaves LastChecked as it was when
                // connecting or fetching throws, so the next poll covers the same span again.
                try
                {
                    foreach (var message in watcher.Poll())
                        Console.WriteLine($"Trigger fired: {message["Subject"]} | from {message["From"]} | id {message["SequenceNumber"]}");
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Poll failed: " + ex.Message);
                }
            }
        }
    }
}
