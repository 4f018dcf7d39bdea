/*
 * Serves HTTP and HTTPS on optional TCP ports, with one listener task per port and one task per
 * accepted client. Each client task reads requests in a loop and passes them to Dispatcher, or
 * answers 500 when none is set. Start and Stop share one CancellationTokenSource. Its cancellation
 * stops the listeners and disposes client sockets and streams, which breaks the blocking accept
 * and read calls. Client tasks are kept in a locked list, and each change posts the new count to
 * the captured SynchronizationContext, where ConnectionCount raises ConnectionCountChanged.
 */
namespace Quatezo.Emulator
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Security;
	using System.Net.Sockets;
	using System.Threading;
	using System.Threading.Tasks;
	using Quatezo.Common.Utilities.DataBinding;
	using Quatezo.Common.Utilities.Threading;

	public class WebServerComponent : Component
	{
		public event EventHandler ConnectionCountChanged;

		private int _connectionCount;
		private List<Task> _activeClients = new List<Task>();
		private CancellationTokenSource _cancellationTokenSource;
		private Task _httpListenerTask;
		private Task _httpsListenerTask;
		private bool _isRunning;
		private System.Security.Cryptography.X509Certificates.X509Certificate2 _certificate =
			new System.Security.Cryptography.X509Certificates.X509Certificate2(Emulator.Properties.Resources.SslCertificate);
		/// <summary>
		/// Captured on the constructing thread, so count updates run there rather than on worker
		/// threads.
		/// </summary>
		private SynchronizationContext _syncContext = SynchronizationContext.Current;

		public WebServerComponent(IContainer container)
		{
			// Joining the container lets its disposal reach Dispose, which stops the server.
			container.Add(this);
			this.HttpPort = 80;
			this.HttpsPort = 443;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				Stop();
			base.Dispose(disposing);
		}

		private void Run(UInt16? port, bool ssl, CancellationToken cancellationToken)
		{
			// A null port turns that protocol off, and its listener task ends at once.
			if (port == null) return;

			TcpListener listener = new TcpListener(IPAddress.Any, port.Value);
			listener.Start();
			try
			{
				using (cancellationToken.Register(() =>
				{
					// Stopping the listener makes the blocked AcceptSocket throw, which ends the
					// loop.
					listener.Stop();
				}))
				{
					for (; ; )
					{
						Socket clientSocket = listener.AcceptSocket();
						Task task = Task.Factory.StartNew(() =>
							{
								ServiceClient(clientSocket, ssl, cancellationToken);
							}, cancellationToken);

						lock (_activeClients)
						{
							_activeClients.Add(task);
							_syncContext.Post(() =>
							{
								ConnectionCount = _activeClients.Count;
							});
						}

						// Attached after the Add, so the Remove always follows it, even when the
						// client task has already finished.
						task.ContinueWith(completedTask =>
						{
							lock (_activeClients)
							{
								_activeClients.Remove(completedTask);
								_syncContext.Post(() =>
								{
									ConnectionCount = _activeClients.Count;
								});
							}
						});
					}
				}
			}
			catch (Exception) // any exception without cancellation is bad
			{
				// On cancellation this turns the exception into OperationCanceledException, so the
				// task ends canceled; otherwise the original exception is rethrown.
				cancellationToken.ThrowIfCancellationRequested();
				throw;
			}
		}

		private void ServiceClient(Socket clientSocket, bool ssl, CancellationToken cancellationToken)
		{
			try
			{
				using (clientSocket)
				using (cancellationToken.Register(() => clientSocket.Dispose()))
				{
					Stream clientStream = new NetworkStream(clientSocket);
					if (ssl)
					{
						SslStream sslStream = new SslStream(clientStream);
						sslStream.AuthenticateAsServer(_certificate);
						clientStream = sslStream;
					}

					using (clientStream)
					using (cancellationToken.Register(() => clientStream.Dispose()))
					{
						HttpStream httpStream = new HttpStream(clientStream);

						using (cancellationToken.Register(() => httpStream.Dispose()))
						{
							// The loop has no exit other than an exception, which the catch below
							// filters as in Run.
							for (; ; )
							{
								HttpServerRequest request = HttpServerRequest.ReadFrom(httpStream);
								if (Dispatcher != null)
									Dispatcher(request);
								else
								{
									HttpServerResponse response = request.CreateResponse();
									response.StatusCode = System.Net.HttpStatusCode.InternalServerError;
									response.StatusDescription = "Internal Server Error";
									response.SendResponse();
								}
							}
						}
					}
				}
			}
			catch (Exception) // any exception without cancellation is bad
			{
				cancellationToken.ThrowIfCancellationRequested();
				throw;
			}
		}

		public void Start()
		{
			if (_isRunning)
				return;

			_isRunning = true;
			_cancellationTokenSource = new CancellationTokenSource();
			CancellationToken cancellationToken = _cancellationTokenSource.Token;
			// Ports are read as each listener task begins, so later changes take effect only at
			// the next Start.
			_httpListenerTask = Task.Factory.StartNew(() =>
			{
				Run(HttpPort, false, cancellationToken);
			}, cancellationToken);
			_httpsListenerTask = Task.Factory.StartNew(() =>
			{
				Run(HttpsPort, true, cancellationToken);
			}, cancellationToken);
		}

		public void Stop()
		{
			if (!_isRunning)
				return;

			_cancellationTokenSource.Cancel();
			try
			{
				// Waits only for the listener tasks. Canceled or faulted tasks surface as an
				// AggregateException, which is ignored.
				Task.WaitAll(_httpListenerTask, _httpsListenerTask);
			}
			catch (AggregateException)
			{
			}
			_isRunning = false;
		}

		public int ConnectionCount
		{
			get
			{
				return _connectionCount;
			}
			set
			{
				this.SetAndNotifyIfChanged(ref _connectionCount, value, ConnectionCountChanged);
			}
		}

		public Action<HttpServerRequest> Dispatcher { get; set; }
		public UInt16? HttpPort { get; set; }
		public UInt16? HttpsPort { get; set; }
	}
}
