using MelriNex.SenseGateway.Client;
using TorvaVia.Core.Preferences;
using TorvaVia.Core.Uplink;

namespace TorvaVia.WebApi
{
    // Registration of this instance with the cloud, driven from the management UI. The cloud is
    // reached through the uplink; the flow itself only drives the pairing code exchange. The api key
    // obtained on confirmation is stored in the user preferences.
    internal class UiCloudRegistration
    {
        private readonly MelriNex.SenseGateway.Client.ISenseGatewayClient _gateway;
        private readonly TorvaVia.Core.Preferences.IUserPreferencesStore _prefs;
        private readonly TorvaVia.Core.Uplink.IUplink _uplink;
        private readonly SenseGatewayTarget _target;
        private readonly Microsoft.Extensions.Logging.ILogger<UiCloudRegistration> _log;

        /// <summary>
        /// Serializes Start and Check, so reading, testing and replacing _pending cannot interleave
        /// between calls.
        /// </summary>
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);  // one call at a time
        private Pending? _pending; // null unless an app is waiting for confirmation

        public UiCloudRegistration(ISenseGatewayClient gateway, IUserPreferencesStore prefs,IUplink uplink,
            SenseGatewayTarget target, Microsoft.Extensions.Logging.ILogger<UiCloudRegistration> log)
        {
            _target = target;
            _gateway = gateway;
            _prefs = prefs;
            _uplink = uplink;
            _log = log;
        }

        // True unless the uplink reports that this instance is not registered.
        public bool Registered => _uplink.Status.ConnectionState != TorvaVia.Core.Uplink.ConnectionState.Disabled;

        // The cloud connection state, as resolved by the uplink, for the management UI.
        public CloudStateDto State() =>
            new CloudStateDto(_uplink.Status.ConnectionState.ToString().ToLowerInvariant(), Registered, _uplink.RemoteControlEnabled
                , _target.Dev, _target.DevAvailable);

        // The cloud-side information about this instance, for display in the management UI.
        public async Task<CloudInstanceDto?> Instance()
        {
            if (!Registered)
            {
                return null;
            }
            try
            {
                MelriNex.SenseGateway.Models.InstanceInfo info = await _uplink.GetInstanceInfo();
                return new CloudInstanceDto(info.Id, info.HostName, info.OwnerDisplayName);
            }
            catch (Exception err)
            {
                _log.LogWarning(err, "Unable to get instance info");
                return null;
            }
        }

        // Gets a fresh registration code and returns the QR code and confirmation link for display. A
        // still valid pending code for the same target is reused; otherwise the pending one is
        // replaced. null if the cloud is unreachable or no code could be obtained.
        public async Task<CloudRegistrationDto?> Start(bool dev)
        {
            await _lock.WaitAsync();
            try
            {
                // A dev request falls back to the regular target when the dev target is not
                // available.
                dev &= _target.DevAvailable;
                Pending? reuse = _pending;  // reuse a still valid code (same target only)
                // Reuse needs both an unexpired code and an unchanged target. A code obtained for
                // the other target is never handed out.
                if (reuse != null && reuse.Registration.ValidTo > ObraTo.WallClock.Now && _target.Dev == dev)
                {
                    return reuse.Registration;
                }
                // The old code is dropped before the target switches. If a later step fails, no
                // code for the previous target is left pending.
                _pending = null;
                _target.Use(dev);

                if (!await _uplink.IsCloudReachable())
                {
                    return null;
                }

                // The instance keeps its cloud id when the target changes; only the target flag is
                // updated.
                UserPreferences prefs = await _prefs.GetUserPreferences();
                // Preferences are only written when the id is missing or the target flag differs.
                if (!prefs.SenseGatewayInstanceId.HasValue || prefs.SenseGatewayDev != dev)
                {
                    // ??= keeps an existing id and only creates one when none is stored.
                    prefs.SenseGatewayInstanceId ??= Guid.NewGuid();
                    prefs.SenseGatewayDev = dev;
                    await _prefs.SaveUserPreferences(prefs);
                }

                try
                {
                    // The block above guarantees the id has a value, so the ! cannot fail here.
                    MelriNex.SenseGateway.Models.RegisterInstanceCodeResponse response = await _gateway
                        .GetRegistrationCode(prefs.SenseGatewayInstanceId!.Value, Environment.MachineName, TorvaVia.Core.OsFamily.GetCurrentOsFamily());
                    CloudRegistrationDto registration = new CloudRegistrationDto(
                        response.ConfirmationLink, response.ValidTo,
                        ObraTo.QrCodeGenerator.GetUrlQrCodeBase64(response.ConfirmationLink));
                    // The api key token stays in this object. The caller only gets the link, the
                    // expiry and the QR code.
                    _pending = new Pending(response.ApiKeyToken, registration);
                    return registration;
                }
                catch (Exception err)
                {
                    _log.LogWarning(err, "Unable to get registration code");
                    return null;
                }
            }
            finally
            {
                _lock.Release();
            }
        }

        // Checks whether the pending registration was confirmed by an app. On confirmation the api key is
        // stored, replacing any previous one. Without a pending registration the result reports an
        // existing registration, or is null if there is none.
        public async Task<CloudRegistrationCheckDto?> Check()
        {
            await _lock.WaitAsync();
            try
            {
                Pending? pending = _pending;
                if (pending == null)
                {
                    // With nothing pending, an existing registration reports (true, false) and
                    // anything else returns null.
                    return Registered ? new CloudRegistrationCheckDto(true, false) : null;
                }
                // An expired code is discarded and reported with the second flag set, so the UI
                // can ask for a new one.
                if (pending.Registration.ValidTo <= ObraTo.WallClock.Now)
                {
                    _pending = null;
                    return new CloudRegistrationCheckDto(false, true);
                }

                // Errors from this call are not caught here and reach the caller. The lock is
                // still released by finally.
                MelriNex.SenseGateway.Models.RegisterInstanceApiKeyResponse response =
                    await _gateway.GetRegistrationApiKey(pending.ApiKeyToken);

                // The pairing is not confirmed yet, so the pending code is kept for the next
                // check.
                if (!response.RegistrationConfirmed || string.IsNullOrEmpty(response.ApiKey))
                {
                    return new CloudRegistrationCheckDto(false, false);
                }

                UserPreferences prefs = await _prefs.GetUserPreferences();
                prefs.SenseGatewayApiKey = response.ApiKey;
                await _prefs.SaveUserPreferences(prefs);
                // Cleared only after the save succeeds. If saving throws, the pending code
                // survives and a later check can retry.
                _pending = null;
                _log.LogInformation("Instance registered with the cloud");
                return new CloudRegistrationCheckDto(true, false);
            }
            finally
            {
                _lock.Release();
            }
        }

        // Clears the local api key first and tells the uplink to remove its cloud flags and reset its
        // state. Only then is the registration removed from the cloud. Returns whether the cloud
        // confirmed the removal; the local registration is removed either way. null if this instance
        // had no registration.
        public async Task<CloudUnregisterDto?> Unregister()
        {
            UserPreferences prefs = await _prefs.GetUserPreferences();
            if (!prefs.SenseGatewayInstanceId.HasValue || string.IsNullOrEmpty(prefs.SenseGatewayApiKey))
            {
                return null;
            }
            // Copies are taken because the stored key is cleared below but is still needed for the
            // cloud call.
            Guid instanceId = prefs.SenseGatewayInstanceId.Value;
            string apiKey = prefs.SenseGatewayApiKey;

            // The key is removed locally before contacting the cloud, so local unregistration
            // holds even if the cloud call fails.
            prefs.SenseGatewayApiKey = null;
            await _prefs.SaveUserPreferences(prefs);
            await _uplink.RemoveCloudFlagsAndResetState();

            // Give the uplink up to five seconds to leave the registered states before the cloud
            // registration is removed.
            for (int i = 0; i < 50 && Registered; i++)
            {
                await Task.Delay(100);
            }

            try
            {
                await _gateway.UnregisterInstance(instanceId, apiKey);
                return new CloudUnregisterDto(true);
            }
            catch (Exception err)
            {
                // The key is already deleted locally, so only the cloud side is left over.
                _log.LogWarning(err, "Unable to unregister instance on cloud. Deleting api key only");
                return new CloudUnregisterDto(false);
            }
        }

        // A registration waiting for an app to confirm the pairing - at most one per instance.
        private record Pending(string ApiKeyToken, CloudRegistrationDto Registration);
    }
}
