using TorveNia.Services;
using TorveNia.Stubs;

namespace TorveNia.Tests;

/// <summary>
/// The catalog package check and the access key services, against the web-services stand-in
/// serving a small catalog folder of the test's own. (Update checks and installs go through
/// MainViewModel in ViewModelTests.)
/// </summary>
public sealed class WebServicesTests : IDisposable
{
    private readonly DirectoryInfo _catalog = Directory.CreateTempSubdirectory("torvenia-catalog");
    private readonly WebServicesStandIn _web;

    public WebServicesTests()
    {
        File.WriteAllText(Path.Combine(_catalog.FullName, "device.json"), """[{"label":"Melmetra 6","code":6}]""");
        _web = WebServicesStandIn.Start(_catalog.FullName, "1.0.0");
        CatalogUpdateService.BaseUrl = _web.CatalogUrl;
        AccessKeyGenerationService.BaseUrl = _web.AccessKeyUrl;
    }

    public void Dispose()
    {
        _web.Dispose();
        // The installed catalog outlives this instance, so it is cleared here to keep later tests
        // from seeing it.
        CatalogPackageService.ClearInstalledCatalog();
        _catalog.Delete(recursive: true);
    }

    [Fact]
    public async Task CorruptCatalogPackageIsRefusedByItsHash()
    {
        // Flipping every bit of one byte always changes the package, so its hash can no longer
        // match the manifest.
        _web.CatalogPackage[_web.CatalogPackage.Length / 2] ^= 0xFF;

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => CatalogUpdateService.InstallRemoteCatalogAsync());
        Assert.Equal("Catalog package checksum does not match manifest.", error.Message);
        Assert.False(CatalogPackageService.HasUsableInstalledCatalog());
    }

    [Fact]
    public async Task GeneratedAccessKeyIsValidAndAWrongOneIsNot()
    {
        var log = new List<string>();
        var key = await AccessKeyGenerationService.GenerateAsync(_web.User, _web.Password, "Fleet", "356307042441013", "MM6-000123", verbosity: 1, log: log.Add);

        // Only the lines after the first two are checked, and they must be just the first-time
        // success text.
        Assert.Equal([UiLanguageService.Instance.Texts.AccessKeyGeneratorSuccessFirstTime], log.Skip(2));
        Assert.True(await DataAccessValidationService.VerifyAsync(_web.User, _web.Password, "356307042441013", key, log.Add, CancellationToken.None));
        Assert.False(await DataAccessValidationService.VerifyAsync(_web.User, _web.Password, "356307042441013", "0123456789ABCDEF", log.Add, CancellationToken.None));
    }

    [Fact]
    public async Task RefusedCredentialsGiveTheHttpStatusAndNoVerdict()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => AccessKeyGenerationService.GenerateAsync(_web.User, "wrong", "Fleet", "356307042441013", "", verbosity: 0));

        Assert.Equal(UiLanguageService.Instance.Texts.AccessKeyGeneratorErrorWithCode(401), error.Message);
        // Null, not false: refused credentials give no verdict on the key.
        Assert.Null(await DataAccessValidationService.VerifyAsync(_web.User, "wrong", "356307042441013", "0123456789ABCDEF", _ => { }, CancellationToken.None));
    }
}
