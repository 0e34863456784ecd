/*
 * Wraps a SignalR hub connection so callers can start it, push live state and live values, answer
 * server-invoked remote commands and observe closure without handling the HubConnection directly.
 * Closed is relayed from the inner connection's Closed event, and disposal detaches that relay
 * before disposing the connection.
 */
using Microsoft.AspNetCore.SignalR.Client;
using MelriNex.SenseGateway.Models;

namespace MelriNex.SenseGateway.Client;

public class LiveValueHubConnection : IAsyncDisposable
{
    public HubConnectionState State => _hubConnection.State;
    private HubConnection _hubConnection;
    public event Func<Exception?, Task>? Closed;

    public LiveValueHubConnection(HubConnection hubConnection)
    {
        _hubConnection = hubConnection;
        _hubConnection.Closed += InternalClosed;

    }

    public IDisposable OnRemoteCommand(Func<RemoteCommandRequest, Task<RemoteCommandResult>> handler)
    {
        // The server can invoke "RemoteCommand" and receives the handler's result; disposing the
        // returned object unregisters the handler.
        return _hubConnection.On<RemoteCommandRequest, RemoteCommandResult>("RemoteCommand", handler);
    }

    public Task StartAsync(CancellationToken ctx)
    {
        return _hubConnection.StartAsync(ctx);
    }
    public async Task StreamLiveState(StreamedLiveState streamedLiveState)
    {
        await _hubConnection.SendAsync("LiveState", streamedLiveState);
    }

    public async Task StreamLiveValue(StreamedLiveValue streamedLiveValue)
    {
        await _hubConnection.SendAsync("LiveValue", streamedLiveValue);
    }

    private async Task InternalClosed(Exception? arg)
    {
        if (Closed != null)
            await Closed.Invoke(arg);
    }

    public ValueTask DisposeAsync()
    {
        _hubConnection.Closed -= InternalClosed;
        return _hubConnection.DisposeAsync();
    }
}
