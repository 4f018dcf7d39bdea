/*
 * Saves a request body as a file on the emulated system, named by uploadFileName or
 * "upload_local_file", and replies with result true.
 */
using System.IO;
using System.Data.SQLite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quatezo.Emulator.ApiCommands {
  public class UploadLocalFileCommand : JsonCommand {
    public UploadLocalFileCommand(EmulatedSystem system, ArmadaDatabase database) : base(system, database) {
    }

    protected override JToken GetResponseJson(HttpServerRequest request) {
      int ofs = 0;
      int len = request.ContentLength;
      byte[] buf = new byte[len];
      using (Stream requestStream = request.GetRequestStream()) {
        // Read may return fewer bytes than asked, so this loops until ContentLength bytes arrive.
        // An early end of stream throws EndOfStreamException.
        while (ofs < len) {
          int act = requestStream.Read(buf, ofs, len - ofs);
          if (act <= 0) throw new EndOfStreamException();
          ofs += act;
        }
      }

      string fileName = request.QueryString["uploadFileName"] ?? "upload_local_file";
      System.PutLocalFile(fileName, buf);

      return new JObject(new JProperty("result", true));
    }
  }
}
