using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace SyvoTia.Windows.Core;

/// <summary>
/// Runs one sing-box process on a config file and waits until its local inbounds answer. The
/// failure messages are shown to the user as the connection's error text.
/// </summary>
internal static class SingBoxEngine
{
	private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(10);
	/// <summary>
	/// A config without local ports (the tunnel alone) gives no sign of readiness, so the process
	/// only has to stay up this long.
	/// </summary>
	private static readonly TimeSpan SettleTime = TimeSpan.FromMilliseconds(500);

	/// <summary>
	/// The engine binary is shipped beside the application.
	/// </summary>
	internal static string DefaultPath => Path.Combine(AppContext.BaseDirectory, "sing-box.exe");

	internal static string DefaultWorkDirectory => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyvoTia", "sing-box");

	/// <summary>
	/// Every listener is held until all ports are taken, so one call never returns a port twice.
	/// </summary>
	internal static int[] FreeLoopbackPorts(int count)
	{
		var listeners = new List<TcpListener>(count);
		try
		{
			for (var index = 0; index < count; index++)
			{
				var listener = new TcpListener(IPAddress.Loopback, 0);
				listener.Start();
				listeners.Add(listener);
			}
			return listeners.Select(listener => ((IPEndPoint)listener.LocalEndpoint).Port).ToArray();
		}
		finally
		{
			foreach (var listener in listeners) listener.Stop();
		}
	}

	/// <summary>
	/// Writes the config, starts the engine with "run -c config" and returns once every port
	/// accepts connections; on any failure the process is killed before the exception leaves.
	/// </summary>
	internal static async Task<Process> StartAsync(
		string enginePath, string workDirectory, string configFileName, string config,
		IReadOnlyCollection<int> ports, CancellationToken cancellationToken)
	{
		Directory.CreateDirectory(workDirectory);
		var configPath = Path.Combine(workDirectory, configFileName);
		await File.WriteAllTextAsync(configPath, config, cancellationToken);
		var start = new ProcessStartInfo(enginePath)
		{
			WorkingDirectory = workDirectory,
			UseShellExecute = false,
			CreateNoWindow = true
		};
		foreach (var argument in new[] { "run", "-c", configPath, "--disable-color" })
			start.ArgumentList.Add(argument);
		var process = Process.Start(start) ?? throw new InvalidOperationException("Не удалось запустить модуль подключения.");
		try
		{
			await WaitReadyAsync(process, ports, cancellationToken);
			return process;
		}
		catch
		{
			await StopAsync(process);
			throw;
		}
	}

	internal static async Task StopAsync(Process process)
	{
		try
		{
			if (!process.HasExited) process.Kill(entireProcessTree: true);
			await process.WaitForExitAsync();
		}
		catch (InvalidOperationException) { }
		catch (System.ComponentModel.Win32Exception) { }
		finally
		{
			process.Dispose();
		}
	}

	private static async Task WaitReadyAsync(Process process, IReadOnlyCollection<int> ports, CancellationToken cancellationToken)
	{
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		timeout.CancelAfter(ReadyTimeout);
		try
		{
			if (ports.Count == 0) await Task.Delay(SettleTime, timeout.Token);
			foreach (var port in ports)
			{
				while (!await AcceptsAsync(port, timeout.Token))
				{
					ThrowIfExited(process);
					await Task.Delay(50, timeout.Token);
				}
			}
			ThrowIfExited(process);
		}
		catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
		{
			throw new InvalidOperationException("Модуль подключения не ответил.");
		}
	}

	private static void ThrowIfExited(Process process)
	{
		if (process.HasExited)
			throw new InvalidOperationException("Модуль подключения завершился с ошибкой.");
	}

	private static async Task<bool> AcceptsAsync(int port, CancellationToken cancellationToken)
	{
		using var client = new TcpClient();
		try
		{
			await client.ConnectAsync(IPAddress.Loopback, port, cancellationToken);
			return true;
		}
		catch (SocketException)
		{
			return false;
		}
	}
}
