/*
 * Maps request paths to API commands. The constructor builds an ordered list of compiled regular
 * expressions, each paired with one command built over the shared system and database. Dispatch
 * hands the request to the first command whose pattern matches its path, so the order of the Add
 * calls decides which command wins. A path that no pattern matches gets a response carrying only a
 * 404 status.
 */
namespace Quatezo.Emulator
{
	using System;
	using System.Collections.Generic;
	using System.Net;
	using System.Text.RegularExpressions;
	using Quatezo.Emulator.ApiCommands;

	/// <summary>
	/// The route table: hands each request to the API command for its path.
	/// </summary>
	public class ApiDispatcher
	{
		private List<KeyValuePair<Regex, ApiCommand>> _routes = new List<KeyValuePair<Regex, ApiCommand>>();

		public ApiDispatcher(EmulatedSystem system, ArmadaDatabase database)
		{
			Add(@"^/api/session$", new SessionCommand(system, database));
			Add(@"^/api/status$", new StatusCommand(system, database));
			Add(@"^/api/version$", new VersionCommand(system, database));
			Add(@"^/api/system/get_datetime$", new GetDateTimeCommand(system, database));
			Add(@"^/api/system/acknowledge_notify$", new AcknowledgeNotifyCommand(system, database));
			// This pattern has no $ anchor, so any path under /api/tracked_db/ reaches this one
			// command, e.g. /api/tracked_db/foo/bar.
			Add(@"^/api/tracked_db/", new TrackedDatabaseCommand(system, database));
			// Matches /api/test/run-1/export and /api/test/run-1/export/data.csv, but not
			// /api/test/run-1/export/a/b, which falls through to 404.
			Add(@"^/api/test/[-a-zA-Z0-9_]+/export(?:/[^/]+)?$", new ExportTestCommand(system, database));
			Add(@"^/api/import_setup$", new ImportSetupCommand(system, database));
			Add(@"^/api/upload_local_file$", new UploadLocalFileCommand(system, database));
			Add(@"^/api/download_local_file$", new DownloadLocalFileCommand(system, database));
			Add(@"^/api/read_local_file$", new ReadLocalFileCommand(system, database));
			Add(@"^/api/comet$", new StreamEventSourceCommand(system, database, false));
			Add(@"^/api/comet_iframe$", new StreamEventSourceCommand(system, database, true));
		}

		private void Add(String pattern, ApiCommand command)
		{
			_routes.Add(new KeyValuePair<Regex, ApiCommand>(new Regex(pattern, RegexOptions.Compiled), command));
		}

		public void Dispatch(HttpServerRequest request)
		{
			foreach (var route in _routes)
			{
				if (route.Key.IsMatch(request.Path))
				{
					route.Value.Dispatch(request);
					return;
				}
			}

			using (HttpServerResponse response = request.CreateResponse())
			{
				response.StatusCode = HttpStatusCode.NotFound;
				response.StatusDescription = "Not Found";
			}
		}
	}
}
