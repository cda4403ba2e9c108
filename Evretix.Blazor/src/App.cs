/*
 * Renders the Router over this assembly's routable components and, for a matched route, a
 * RouteView of its route data; no NotFound content is given.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace Evretix.Blazor
{
    /// <summary>
    /// Routes to the pages of this assembly; "/" is Pages.Index.
    /// </summary>
    public class App : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Router>(0);
            builder.AddAttribute(1, "AppAssembly", typeof(App).Assembly);
            // The lambda's builder parameter shadows the outer one, so the RouteView is written
            // into the fragment's own tree, whose sequence numbers restart at 0.
            builder.AddAttribute(2, "Found", (RenderFragment<RouteData>)(routeData => builder =>
            {
                builder.OpenComponent<RouteView>(0);
                builder.AddAttribute(1, "RouteData", routeData);
                builder.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
