using System.Net;
using CrossInput.Platform;
using Xunit;

public class AccountTests {
    /// <summary>
    /// Each model keeps its settings in the folder TestEnvironment gives and talks to the account
    /// service at origin.
    /// </summary>
    static WindowsAppModel Model(string origin) => new(new InlineContext(), false, Path.Combine(TestEnvironment.Folder(), "settings.json"), origin);

    [Fact]
    public async Task EmailSignInRefusesWrongAndEmptySurvivesARestartAndSignsOut() {
        using var backend = new BackendProcess();
        var model = Model(backend.Origin);
        var account = model.Account;
        // The model signs in with a kept token as it starts; none is kept yet.
        Assert.True(TestEnvironment.WaitFor(() => !account.Busy));
        Assert.True(account.Configured);
        await account.SignInAsync(BackendProcess.Email, "wrong");
        Assert.Null(account.Info);
        Assert.Equal("Wrong email address or password.", account.Issue);
        await account.SignInAsync("", "");
        Assert.Equal("Enter your email address and password.", account.Issue);

        await account.SignInAsync(BackendProcess.Email, BackendProcess.Password);
        Assert.Equal(BackendProcess.Email, account.Info?.Email);
        var license = account.License;
        // The license loads on its own after sign-in, so the test waits for the device list before
        // reading anything from it.
        Assert.True(TestEnvironment.WaitFor(() => !license.Busy && license.DevicesLoaded));
        Assert.True(license.SubscriptionsLoaded);
        // These values are what the stub backend reports for its one account, which has bought
        // nothing.
        Assert.Equal("", license.Subscriptions);
        Assert.Equal(5, license.Limit);
        Assert.Null(license.LicenseEndsAt);
        Assert.Equal("This account has no active license. After purchase, the payment is checked automatically.", license.Issue);
        Assert.False(license.Access.Allows(Capability.Input));
        await model.ShutdownAsync();

        // A second model on the same origin signs in from the token the first one kept, without a
        // password.
        var restarted = Model(backend.Origin);
        Assert.True(TestEnvironment.WaitFor(() => restarted.Account.Info?.Email == BackendProcess.Email));
        await restarted.Account.SignOutAsync();
        Assert.Null(restarted.Account.Info);
        await restarted.ShutdownAsync();
        // Signing out drops the kept token, so the next start stays signed out.
        var signedOut = Model(backend.Origin);
        Assert.True(TestEnvironment.WaitFor(() => !signedOut.Account.Busy));
        Assert.Null(signedOut.Account.Info);
        await signedOut.ShutdownAsync();
    }

    [Fact]
    public async Task BrowserSignInFinishesAtTheLoopbackRedirect() {
        using var backend = new BackendProcess();
        // The store key ends in "browser", so this token is kept apart from the models' tokens for
        // the same origin.
        var auth = new PelmevelCoreAuth(new Uri(backend.Origin), new LinuxAuthTokenStore(backend.Origin + "browser"));
        // Redirects are not followed, so the test can check the 302 and then follow it by hand to
        // the loopback address.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // This callback stands in for the browser. It loads the sign-in page and posts the form
        // back with the redirect_uri and state taken from the page's query.
        var info = await auth.BrowserSignInAsync(page => Task.Run(async () => {
            string form = await browser.GetStringAsync(page);
            Assert.Contains("<form", form);
            var query = System.Web.HttpUtility.ParseQueryString(page.Query);
            var answer = await browser.PostAsync(new Uri(page, "browser"), new FormUrlEncodedContent(new Dictionary<string, string> {
                ["redirect_uri"] = query["redirect_uri"]!, ["state"] = query["state"]!, ["email"] = BackendProcess.Email, ["password"] = BackendProcess.Password }));
            Assert.Equal(HttpStatusCode.Redirect, answer.StatusCode);
            // Following Location reaches the loopback listener, and that is what lets
            // BrowserSignInAsync return.
            await browser.GetAsync(answer.Headers.Location!);
        }), TimeSpan.FromSeconds(20));
        Assert.Equal(BackendProcess.Email, info.Email);
        Assert.NotNull(await auth.BackendAsync("billing/status", "GET", null, info.Id));
        // A call made under another user's id is refused, so the token counts only for info.Id.
        await Assert.ThrowsAsync<AccountFailure>(() => auth.BackendAsync("billing/status", "GET", null, "someone else"));
    }

    [Fact]
    public async Task LicenceServiceRefusalsAndThePortalAddress() {
        using var backend = new BackendProcess();
        string log = Path.Combine(TestEnvironment.Folder(), "browser.log");
        TestEnvironment.Set("GCMESH_BROWSER_LOG", log);
        // stubs/backend goes first on PATH, so the program found there opens the portal address
        // instead of a real browser. The test then reads the address back from the
        // GCMESH_BROWSER_LOG file.
        TestEnvironment.Set("PATH", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/backend")) + ":" + Environment.GetEnvironmentVariable("PATH"));
        var model = Model(backend.Origin);
        var license = model.Account.License;
        Assert.True(TestEnvironment.WaitFor(() => !model.Account.Busy));
        await model.Account.SignInAsync(BackendProcess.Email, BackendProcess.Password);
        Assert.True(TestEnvironment.WaitFor(() => !license.Busy && license.DevicesLoaded));

        await license.RefreshAsync();
        await license.EnsureInputAsync();
        Assert.Equal("This account has no active license. After purchase, the payment is checked automatically.", license.Issue);
        Assert.Equal("noLicense", license.State.Status);
        // Deactivating without a license sets no issue and leaves the status at noLicense.
        await license.ActivateAsync("deactivate");
        Assert.Equal("", license.Issue);
        Assert.Equal("noLicense", license.State.Status);
        await license.OpenAsync("billing/portal");
        Assert.True(TestEnvironment.WaitFor(() => File.Exists(log) && File.ReadAllText(log).StartsWith("https://billing.stripe.com/")));
        Assert.Equal("", license.Issue);
        await model.ShutdownAsync();
    }

    /// <summary>
    /// A service that answers with an entitlement: without the vendor's signature it is refused.
    /// </summary>
    sealed class Entitling : HttpMessageHandler {
        /// <summary>
        /// Requests ending in "login" get a token. Every other request gets an entitlement that
        /// claims an active license.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(request.RequestUri!.AbsolutePath.EndsWith("login")
                ? "{\"token\":\"t\",\"user\":{\"id\":\"u\",\"email\":\"e\"}}"
                : "{\"entitlement\":\"" + Convert.ToBase64String("{\"device_key\":\"k\",\"status\":\"active\",\"expires\":99999999999,\"sharing\":true,\"clipboard\":true}"u8.ToArray()) + "\",\"signature\":\"AAAA\"}") });
    }

    [Fact]
    public async Task NoEntitlementIsAcceptedWithoutTheVendorsSignature() {
        string origin = "http://127.0.0.1:1/entitling/";
        var auth = new PelmevelCoreAuth(new Uri(origin), new LinuxAuthTokenStore(origin), new Entitling());
        await auth.SignInAsync("e", "p");
        var client = new DesktopLicenseClient(auth, DesktopLicenseConfig.Load(origin)!, new LinuxAuthTokenStore(origin, "license"));
        await client.BindAsync("u");
        var failure = await Assert.ThrowsAsync<LicenseFailure>(() => client.UpdateAsync("u", "activate"));
        Assert.Equal("signature", failure.Code);
        // The refused entitlement is not kept, so the local state stays noLicense.
        Assert.Equal("noLicense", (await client.LocalAsync()).Status);
    }

    [Fact]
    public async Task UnreachableOrUnconfiguredServiceIsReported() {
        // Nothing answers on port 1 here, so sign-in reports that the service cannot be reached.
        var unreachable = Model("http://127.0.0.1:1/");
        await unreachable.Account.SignInAsync(BackendProcess.Email, BackendProcess.Password);
        Assert.Equal("The account service cannot be reached.", unreachable.Account.Issue);
        Assert.Null(unreachable.Account.Info);
        await unreachable.ShutdownAsync();

        // An empty origin leaves both account and license unconfigured, and sign-in then gets no
        // user.
        var unconfigured = Model("");
        Assert.False(unconfigured.Account.Configured);
        Assert.False(unconfigured.Account.License.Configured);
        Assert.Equal("The account service is not configured.", unconfigured.Account.Issue);
        await unconfigured.Account.SignInAsync(BackendProcess.Email, BackendProcess.Password);
        Assert.Null(unconfigured.Account.Info);
        await unconfigured.ShutdownAsync();
    }
}
