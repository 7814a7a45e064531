// Local stand-in for the web services that TrackBoy calls on public hosts, which cannot be reached
// here: Nominatim's place search (/search), swisstopo's height service (/rest/services/height) and
// Open-Meteo's elevation API (/v1/elevation). It answers those paths from the small data files
// beside it (places.csv, heights-lv95.csv, heights-wgs84.csv).
// Start it with: dotnet run --project stubs/GeoServices -- --urls http://127.0.0.1:5080
// and point TrackBoy at it with the environment variable TRACKBOY_SERVICES_URL=http://127.0.0.1:5080.
GeoServices.Create(args).Run();
