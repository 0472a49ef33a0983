// The host's part: loads the knob component and posts typed requests to it,
// "<Service> [Name=value ...]", e.g. "Initialize", "TestMode TestMode=true".
using System;
using System.Globalization;
using Cimetrix.CimControlFramework.Data;
using Cimetrix.CimControlFramework.Notifications;
using Cimetrix.Library;
using Cimetrix.Value;
using RENVADOR.Components.Knob;
using RENVADOR.Components.SEM;
using RENVADOR.Components.WaferStage;

KnobProxy knob = new KnobProxy("Knob", new WaferStageDriverProxy(), new SEMProxy());
// Prints each data event the component triggers as "name: variable = value".
ServiceLocator<IDataClientService, DataClientService>.Service.EventTriggered +=
    (dataEvent, variable, value) => Console.WriteLine($"{dataEvent.Name}: {variable} = {value}");
// Start must run once, before the first request is read.
knob.Start();

string line;
while ((line = Console.ReadLine()) != null)
{
    // Repeated spaces are dropped, so "  TestMode   TestMode=true" gives two words.
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }
    Request request = new Request(knob.Name, words[0]);
    for (int i = 1; i < words.Length; i++)
    {
        // Splits at the first '=' only, so "A=b=c" gives name A and value "b=c"; a word with no
        // '=' gets an empty value.
        string[] pair = words[i].Split('=', 2);
        request.Parameters[pair[0]] = new CxValue(ParseValue(pair.Length > 1 ? pair[1] : string.Empty));
    }
    Response response = ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostRequest(request);
    Console.WriteLine($"{request.Service}: {response.Code} {response.Text}");
}

// Tries bool, then an invariant-culture number, else keeps the text: "True" gives true, "1.5"
// gives 1.5 as a double, "1,5" stays a string.
static object ParseValue(string text)
{
    if (Boolean.TryParse(text, out bool flag))
    {
        return flag;
    }
    if (Double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
    {
        return number;
    }
    return text;
}
