// Part of the server stand-in: the DRAMEVEX hub API at the paths of the add-in's Constants.csDramevexHub* (base path /hub).
// Its clients come from the data file; created records and uploaded files are kept, and listed at GET /stub/hub.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Services;

public class HubApi
{
    private readonly ServiceHost _host;

    public HubApi(ServiceHost host)
    {
        _host = host;
        host.Map("GET", "/hub/v2/records/defaultlocation", r => Authorised(r, () => Data["defaultLocation"]));
        host.Map("GET", "/hub/v2/client/byemail/*", r => Authorised(r, () => new JArray(Clients.Where(c => (string)c["Email"] == r.Tail))));
        host.Map("GET", "/hub/v2/client/byrecent", r => Authorised(r, () => new JArray(Data["recent"].Values<int>().Select(id => Clients.First(c => (int)c["ClientId"] == id)))));
        host.Map("POST", "/hub/v2/records/createrecord", r => Authorised(r, () => CreateRecord(r.Json)));
        host.Map("POST", "/hub/v2/records/uploadfile", r => Authorised(r, () => UploadFile(Multipart.Parse(r))));
        host.Map("GET", "/stub/hub", _ => Response.Json(new JObject { ["records"] = Records, ["files"] = new JArray(Files.Keys) }.ToString()));
    }

    public JArray Records { get; } = new();

    // Uploaded files by record id and file name.
    public Dictionary<string, byte[]> Files { get; } = new();

    private JToken Data => _host.Data["hub"];

    private IEnumerable<JToken> Clients => Data["clients"];

    private Response Authorised(Request request, System.Func<JToken> answer) =>
        _host.Online.UserOf(request.Bearer) is null ? Response.Error(401, "unauthorized") : Response.Json(answer().ToString());

    private JToken CreateRecord(JObject record)
    {
        lock (Records)
        {
            record["RecordId"] = 1000 + Records.Count;
            record["Id"] = System.Guid.NewGuid();
            record["RecordName"] = record["Title"];
            Records.Add(record);
            return new JObject { ["Id"] = record["Id"], ["RecordId"] = record["RecordId"], ["RecordName"] = record["RecordName"] };
        }
    }

    private JToken UploadFile(Multipart form)
    {
        lock (Files)
        {
            Files[form.Fields["recordId"] + "/" + form.FileName] = form.File;
        }

        return new JObject { ["uploaded"] = true };
    }
}
