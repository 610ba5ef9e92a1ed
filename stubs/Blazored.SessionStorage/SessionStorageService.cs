// Stand-in for Blazored.SessionStorage: reads and writes the browser's window.sessionStorage through IJSRuntime.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Blazored.SessionStorage
{
    /// <summary>
    /// This stub's interface has no Changing or Changed events, which Blazored.SessionStorage
    /// raises around writes and removals.
    /// </summary>
    public interface ISessionStorageService
    {
        ValueTask<string> GetItemAsStringAsync(string key, CancellationToken cancellationToken = default);
        ValueTask SetItemAsStringAsync(string key, string data, CancellationToken cancellationToken = default);
        ValueTask RemoveItemAsync(string key, CancellationToken cancellationToken = default);
    }

    /// <summary>Calls sessionStorage.getItem / setItem / removeItem of the user's browser tab.</summary>
    public class SessionStorageService : ISessionStorageService
    {
        private readonly IJSRuntime _jsRuntime;

        public SessionStorageService(IJSRuntime jsRuntime) => _jsRuntime = jsRuntime;

        public ValueTask<string> GetItemAsStringAsync(string key, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(key);
            return _jsRuntime.InvokeAsync<string>("sessionStorage.getItem", cancellationToken, key);
        }

        public ValueTask SetItemAsStringAsync(string key, string data, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(key);
            ArgumentNullException.ThrowIfNull(data);
            return _jsRuntime.InvokeVoidAsync("sessionStorage.setItem", cancellationToken, key, data);
        }

        public ValueTask RemoveItemAsync(string key, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(key);
            return _jsRuntime.InvokeVoidAsync("sessionStorage.removeItem", cancellationToken, key);
        }
    }

    public static class ServiceCollectionExtensions
    {
        /// <summary>Registers ISessionStorageService for each circuit (scoped, like IJSRuntime).</summary>
        public static IServiceCollection AddBlazoredSessionStorage(this IServiceCollection services) =>
            services.AddScoped<ISessionStorageService, SessionStorageService>();
    }
}
