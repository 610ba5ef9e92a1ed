// Stand-in for PSC.Blazor.Components.Tours: UseTour, called by the web app's start-up. No page of the project shows a tour,
// so there are no tour components and no service for them to register; the call leaves the collection as it is.
using Microsoft.Extensions.DependencyInjection;

namespace PSC.Blazor.Components.Tours
{
    public static class ServiceExtension
    {
        public static IServiceCollection UseTour(this IServiceCollection services) => services;
    }
}
