using Microsoft.AspNetCore.Builder;
using TrackBoy.Services;
using TrackBoy.ViewModels;

namespace TrackBoy.Tests;

/// <summary>
/// Starts the local stand-in for the web services on a free loopback port.
/// </summary>
public sealed class GeoServicesFixture : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the system choose a free port. Url is read after StartAsync, when it holds the
    /// bound address.
    /// </summary>
    private readonly WebApplication app = GeoServices.Create(["--urls", "http://127.0.0.1:0"]);

    public string Url => app.Urls.First();

    public Task InitializeAsync() => app.StartAsync();

    public async Task DisposeAsync() => await app.DisposeAsync();
}

public class WebServiceTests : IClassFixture<GeoServicesFixture>
{
    private readonly GeoServicesFixture services;

    public WebServiceTests(GeoServicesFixture services)
    {
        this.services = services;
        // Set again in every test's constructor, because one test points it at a missing path. The
        // variable is process-wide.
        Environment.SetEnvironmentVariable("TRACKBOY_SERVICES_URL", services.Url);
    }

    [Fact]
    public async Task MapSearchTextFillsResultsAfterTheDebounce()
    {
        var viewModel = new MainViewModel();

        viewModel.MapSearchText = "bern schweiz";
        // Polls for up to 5 s, because results appear only after the debounce.
        for (int i = 0; i < 50 && !viewModel.HasMapSearchResults; i++)
            await Task.Delay(100);

        Assert.Equal(
            [
                new MapSearchResult("Bern, Schweiz", 46.948, 7.4474, new MapSearchBoundingBox(46.919, 46.9901, 7.2943, 7.4955)),
                new MapSearchResult("Bundeshaus, Bern, Schweiz", 46.9466, 7.4443, new MapSearchBoundingBox(46.946, 46.9472, 7.443, 7.4456)),
            ],
            viewModel.MapSearchResults);
    }

    [Fact]
    public async Task JumpToBestResultChoosesTheFirstResult()
    {
        var viewModel = new MainViewModel();
        MapSearchResult? chosen = null;
        viewModel.MapSearchResultChosen += result => chosen = result;

        viewModel.MapSearchText = "matterhorn";
        await viewModel.JumpToBestMapSearchResultAsync();

        // The chosen result's name replaces the search text, and the result list closes.
        Assert.Equal("Matterhorn, Wallis, Schweiz", chosen?.DisplayName);
        Assert.Equal("Matterhorn, Wallis, Schweiz", viewModel.MapSearchText);
        Assert.False(viewModel.HasMapSearchResults);
    }

    [Fact]
    public async Task ErrorAnswerGivesNoSearchResults()
    {
        Environment.SetEnvironmentVariable("TRACKBOY_SERVICES_URL", services.Url + "/missing");

        // An error answer gives an empty list, not an exception.
        Assert.Empty(await MapSearchService.SearchAsync("bern", CancellationToken.None));
    }

    [Fact]
    public async Task ElevationComesFromSwisstopoInSwitzerlandAndOpenMeteoElsewhere()
    {
        // Bern's Zytglogge, through LV95; the Zugspitze, just outside the Swiss box.
        Assert.Equal(542, await ElevationService.GetElevationAsync(46.94797, 7.44795, CancellationToken.None));
        Assert.Equal(2962, await ElevationService.GetElevationAsync(47.4210, 10.9850, CancellationToken.None));
    }

    [Fact]
    public async Task ElevationIsNullWhenTheServiceAnswersAnError()
    {
        // The stand-in answers 400 where it has no sample within 5 km.
        Assert.Null(await ElevationService.GetElevationAsync(46.5, 6.6, CancellationToken.None));
        // (0, 0) is also far from any sample, so it gives null as well.
        Assert.Null(await ElevationService.GetElevationAsync(0, 0, CancellationToken.None));
    }
}
