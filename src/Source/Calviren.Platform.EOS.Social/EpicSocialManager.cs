/*
 * Connects the game's primary platform user to Epic Online Services. It starts or reuses the SDK
 * platform interface, signs the primary user in, publishes presence and invite data, and forwards
 * accepted game invites. Initialize must run first, because it creates the dispose-scoped
 * cancellation source that the tick loop, the invite callbacks, platform sign-out handling and
 * auth refresh all use. SignInPrimary logs in with a Steam session ticket when a network token can
 * be obtained. Otherwise it tries persistent auth and then, only if UI is allowed, the account
 * portal; a successful ticket login is recorded in a small JSON cache of linked users that later
 * UI-less sign-ins check. Invites received while sign-in is running are held and finalized once it
 * completes, and auth expiration triggers a silent re-login that signs out on failure.
 */
using Calviren.Platform.EOS.Common;
using Calviren.Platform.SocialInternal;
using Calviren.Platform.Steam;
using Cysharp.Threading.Tasks;
using Epic.OnlineServices;
using Epic.OnlineServices.Auth;
using Epic.OnlineServices.Connect;
using Epic.OnlineServices.CustomInvites;
using Epic.OnlineServices.Platform;
using Epic.OnlineServices.UserInfo;
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using Credentials = Epic.OnlineServices.Auth.Credentials;
namespace Calviren.Platform.EOS.Social
{
    /// <summary>
    /// At most one user is signed in at a time, and the public operations other than SignInPrimary
    /// treat a non-null SignedInUser as the sign-in state.
    /// </summary>
    public class EpicSocialManager : ISocialManager
    {
        /// <summary>
        /// Root object written to and read from the cache file with JsonUtility, which only handles
        /// [Serializable] types and their public fields.
        /// </summary>
        [Serializable]
        private class CacheData
        {
            public List<CachedUserData> LinkedUsers = new List<CachedUserData>();
        }

        /// <summary>
        /// One linked-user record, matched on both platform name and native user ID, so the same ID
        /// on a different platform counts as a separate entry.
        /// </summary>
        [Serializable]
        private struct CachedUserData
        {
            public string Platform;
            public string UserID;
        }

        /// <summary>
        /// Relative path given to the file system manager for both loading and saving the
        /// linked-user cache.
        /// </summary>
        private const string CACHED_DATA_FILE_NAME = "EOSCache.json";
        /// <summary>
        /// Sent as the auth ticket identifier on every network token request, both at sign-in and
        /// on auth refresh.
        /// </summary>
        private const string AUTH_TICKET_IDENTIFIER = "epic-online-services-identifier";

        private readonly IPlatformManager _platformManager;
        private readonly ILocalizationManager _localizationManager;
        private readonly IEpicPlatformSettings _platformSettings;
        private readonly IFileSystemManager _fileSystemManager;

        /// <summary>
        /// Created in Initialize, then cancelled and set to null in Dispose. The tick loop stops
        /// once it is null or cancelled, and detached work (platform sign-out, invite marshaling,
        /// auth refresh) reads its token, so those paths require Initialize to have run and Dispose
        /// not yet.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSourceOnDispose;

        private PlatformInterface _platformInterface;
        /// <summary>
        /// True only when Initialize created the SDK interface itself; it gates SDK shutdown in
        /// Dispose and login refresh on auth expiration.
        /// </summary>
        private bool _weOwnPlatformInterface;

        /// <summary>
        /// Non-null exactly while the two invite notifications are registered, so it doubles as the
        /// flag that makes repeated register or unregister calls no-ops.
        /// </summary>
        private CustomInvitesInterface _customInvitesInterface;
        /// <summary>
        /// Set at the start of a SignInPrimary attempt and cleared when SignInInternal succeeds or
        /// the attempt ends without a user; while set, received invites are buffered and accepted
        /// invites are ignored.
        /// </summary>
        private bool _signingIn;
        /// <summary>
        /// Invite captured during sign-in and finalized after sign-in succeeds, together with the
        /// payload below.
        /// </summary>
        private FinalizeInviteOptions? _signInInviteOpts;
        private string _signInInvitePayload;

        /// <summary>
        /// Notification IDs returned by the SDK, needed to remove the callbacks again in
        /// SetInviteCallbackRegistered(false).
        /// </summary>
        private ulong _notifyCustomInviteAcceptedHandle;
        private ulong _notifyCustomInviteReceivedHandle;
        /// <summary>
        /// Set after a successful SignInPrimary; null means auth expiration was never subscribed.
        /// </summary>
        private ulong? _notifyAuthExpirationHandle;

        /// <summary>
        /// Linked-user cache, null until LoadCachedDataIfNecessary first runs; after that it stays
        /// in memory and is saved after every change.
        /// </summary>
        private CacheData _cacheData;

        public event SocialUserEventHandler OnUserEvent;
        public event GameInviteHandler OnGameInviteAccepted;

        public bool Initialized { get; private set; }
        public ILocalUser SignedInUser { get; private set; }

        /// <summary>
        /// Only stores dependencies; no SDK work happens until Initialize.
        /// </summary>
        public EpicSocialManager(
           IPlatformManager platformManager,
           ILocalizationManager localizationManager,
           IEpicPlatformSettings platformSettings,
           IFileSystemManager fileSystemManager)
        {
            _platformManager = platformManager ?? throw new ArgumentNullException(nameof(platformManager));
            _localizationManager = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
            _platformSettings = platformSettings ?? throw new ArgumentNullException(nameof(platformSettings));
            _fileSystemManager = fileSystemManager ?? throw new ArgumentNullException(nameof(fileSystemManager));
        }

        /// <summary>
        /// Completes synchronously. If a platform interface is already present it is reused, and it
        /// is neither ticked nor owned here.
        /// </summary>
        public UniTask Initialize(CancellationToken cancellationToken = default)
        {
            _cancellationTokenSourceOnDispose = new CancellationTokenSource();

            // The token source is created on the line above before TickPlatform starts, because
            // the loop checks it on its first pass.
            if (_platformInterface == null)
            {
                _platformInterface = EpicPlatformInterface.InitializeSDK(_platformSettings);
                TickPlatform().Forget();
                _weOwnPlatformInterface = true;
            }

            // A platform-side sign-out of the signed-in user then also signs it out here.
            _platformManager.OnUserEvent += OnPlatformUserEvent;

            Initialized = true;

            // Returns an already completed task, since nothing in this method awaits.
            return new UniTask();
        }

        /// <summary>
        /// Reverses Initialize. The platform event handler is detached, detached work is cancelled,
        /// invite notifications are removed while the interface still exists, and the SDK is shut
        /// down only if it was started here.
        /// </summary>
        public void Dispose()
        {
            _platformManager.OnUserEvent -= OnPlatformUserEvent;

            // cancel any operations that are technically not tethered to an inbound cancellation token
            _cancellationTokenSourceOnDispose.Cancel();
            // Setting the source to null also ends TickPlatform's loop at its next check, so Tick
            // is not called again on the cleared interface.
            _cancellationTokenSourceOnDispose = null;

            SetInviteCallbackRegistered(false);

            // if we own the platform interface, perform shutdown responsibilities
            if (_weOwnPlatformInterface)
            {
                EpicPlatformInterface.ShutdownSDK(_platformInterface);
            }
            // Cleared even when not owned, so a later Initialize starts a new SDK instance and
            // owns that one.
            _platformInterface = null;

            Initialized = false;
        }

        /// <summary>
        /// Pumps the SDK once per player-loop frame; the SDK makes progress on its asynchronous
        /// work and delivers its callbacks during Tick.
        /// </summary>
        private async UniTask TickPlatform()
        {
            while (_cancellationTokenSourceOnDispose != null && !_cancellationTokenSourceOnDispose.IsCancellationRequested)
            {
                _platformInterface.Tick();
                await UniTask.Yield();
            }
        }

        /// <summary>
        /// Reacts only to sign-out of the same local user that is signed in here and ignores other
        /// users and event types. The sign-out runs detached on the dispose token, not on any
        /// caller's token.
        /// </summary>
        private void OnPlatformUserEvent(LocalUserID id, UserEventType eventType)
        {
            if (eventType == UserEventType.SignOut && SignedInUser != null && SignedInUser.LocalID == id)
            {
                // sign out user and unsubscribe from events
                SignOut(_cancellationTokenSourceOnDispose.Token).Forget();
            }
        }

        /// <summary>
        /// Idempotent toggle: registering when already registered, or unregistering when not
        /// registered, does nothing. Registration fetches the custom invites interface from the
        /// current platform interface, so it needs Initialize to have run.
        /// </summary>
        private void SetInviteCallbackRegistered(bool registered)
        {
            if (registered && _customInvitesInterface == null)
            {
                _customInvitesInterface = _platformInterface.GetCustomInvitesInterface();

                AddNotifyCustomInviteAcceptedOptions acceptedOpts = new AddNotifyCustomInviteAcceptedOptions();
                _notifyCustomInviteAcceptedHandle = _customInvitesInterface.AddNotifyCustomInviteAccepted(ref acceptedOpts, null, HandleCustomInviteAccepted);

                AddNotifyCustomInviteReceivedOptions receivedOpts = new AddNotifyCustomInviteReceivedOptions();
                _notifyCustomInviteReceivedHandle = _customInvitesInterface.AddNotifyCustomInviteReceived(ref receivedOpts, null, HandleCustomInviteReceived);
            }
            else if (!registered && _customInvitesInterface != null)
            {
                _customInvitesInterface.RemoveNotifyCustomInviteAccepted(_notifyCustomInviteAcceptedHandle);
                _customInvitesInterface.RemoveNotifyCustomInviteReceived(_notifyCustomInviteReceivedHandle);

                _customInvitesInterface = null;
            }
        }

        /// <summary>
        /// GameInvitesReceived is supported everywhere, OverlayInvites depends on the running
        /// platform, and every other feature reports false.
        /// </summary>
        public bool SupportsFeature(SocialManagerFeature feature)
        {
            switch (feature)
            {
                case SocialManagerFeature.GameInvitesReceived:
                    return true;
                
                case SocialManagerFeature.OverlayInvites:
                    // overlay is only supported on Windows (player and editor)
                    var runtimePlatform = Application.platform;
                    return runtimePlatform == RuntimePlatform.WindowsPlayer || runtimePlatform == RuntimePlatform.WindowsEditor;

                default:
                    return false;
            }
        }

        /// <summary>
        /// If a user is already signed in, this only re-registers the invite callbacks. Otherwise
        /// it first sets the sign-in flag and registers the callbacks, so invites arriving during
        /// the login are buffered rather than lost.
        /// </summary>
        public async UniTask SignInPrimary(bool allowUI, CancellationToken cancellationToken = default)
        {
            if (SignedInUser == null)
            {
                ValidatePrimaryUserExistsOrThrow();

                _signingIn = true;
                // Registered before login so HandleCustomInviteReceived can buffer invites while
                // _signingIn is true.
                SetInviteCallbackRegistered(true);

                NetworkTokenScope networkTokenScope;
                try
                {
                    // The token is requested without UI. An ArgumentException or an Unsupported
                    // platform error just means there is no token, which sends SignInInternal down
                    // the Epic-account fallback; any other platform error propagates to the
                    // caller.
                    networkTokenScope = await _platformManager.RequestNetworkToken(
                        NativeLocalUserKey.PrimaryUser,
                        new RequestNetworkTokenParams
                        {
                            AllowUI = false,
                            AuthTicketIdentifier = AUTH_TICKET_IDENTIFIER
                        },
                        cancellationToken);
                }
                catch (ArgumentException)
                {
                    networkTokenScope = null;
                }
                catch (PlatformErrorException e)
                {
                    if (!e.Error.Is(PlatformErrorCode.Unsupported))
                        throw;

                    networkTokenScope = null;
                }

                try
                {
                    // A non-null scope selects the Steam session ticket path; null selects
                    // persistent auth and then the account portal.
                    await SignInInternal(networkTokenScope != null, allowUI, cancellationToken);
                    _signingIn = false;

                    OnUserEvent?.Invoke(this, SocialUserEventType.SignedIn);

                    // account to watch for auth expiration
                    AddNotifyAuthExpirationOptions opts = new AddNotifyAuthExpirationOptions();
                    // Registered on the Connect interface; the handle is kept so SignOut can
                    // remove the notification.
                    _notifyAuthExpirationHandle = _platformInterface.GetConnectInterface()
                        .AddNotifyAuthExpiration(ref opts, null, HandleAuthExpiration);

                    // if invite was received before our main manager was initialized, deliver it now
                    if (_signInInviteOpts != null)
                    {
                        // Delivered only after SignedInUser is set, so OnGameInviteAccepted
                        // subscribers already see a signed-in user.
                        FinalizeInvite(_signInInviteOpts.Value, _signInInvitePayload);
                        _signInInviteOpts = null;
                        _signInInvitePayload = null;
                    }
                }
                catch (EpicNativeException e)
                {
                    // Native SDK failures become platform errors: Canceled maps to
                    // UserCancelledSignIn, and every other result maps to AuthenticationFailed.
                    // PlatformErrorExceptions thrown inside SignInInternal pass through unchanged.
                    if (e.Result == Result.Canceled)
                        throw new PlatformErrorException(new PlatformError(SocialErrorCode.UserCancelledSignIn));

                    throw new PlatformErrorException(new PlatformError(SocialErrorCode.AuthenticationFailed));
                }
                finally
                {
                    // in any error case, just cleanup and sign out
                    if (SignedInUser == null)
                    {
                        _signingIn = false;
                        networkTokenScope?.Dispose();
                    }
                }
            }

            // if user was already signed in, simply re-enable the ability to receive game invites
            SetInviteCallbackRegistered(true);
        }

        /// <summary>
        /// Picks the credential path, and on success attaches the resulting EpicSocialData to the
        /// platform's primary user and makes that user SignedInUser. With a token, the primary user
        /// is cast to SteamUser and its session ticket is used as external auth; without UI, this
        /// path also requires a cached link, so a first link needs allowUI. Both SignInPrimary and
        /// RefreshLogin (with allowUI false) call it.
        /// </summary>
        private async UniTask SignInInternal(bool hasNetworkToken, bool allowUI, CancellationToken cancellationToken)
        {
            EpicSocialData socialData = null;

            // useFallback is the inverse of hasNetworkToken, so exactly one of the two branches
            // below produces socialData.
            bool useFallback = !hasNetworkToken;
            if (hasNetworkToken)
            {
                SteamUser steamUser = (SteamUser)_platformManager.PrimaryUser;

                if (!allowUI)
                {
                    bool isLinkedForCurrentPlatform = await PrimaryIsLinkedForCurrentPlatform(cancellationToken);
                    if (!isLinkedForCurrentPlatform)
                    {
                        throw new PlatformErrorException(new PlatformError(SocialErrorCode.AuthenticationFailed));
                    }
                }

                // Converts the session ticket with the SDK's Common.ToString helper into the
                // Utf8String form that the Credentials token takes.
                Utf8String steamTicket = Epic.OnlineServices.Common.ToString(steamUser.SessionTicket);

                // authenticate using EOS login with external credential
                Credentials credentials = new Credentials
                {
                    Type = LoginCredentialType.ExternalAuth,
                    ExternalType = ExternalCredentialType.SteamSessionTicket,
                    Token = steamTicket,
                };

                (ProductUserId productUserID, UserInfoData userInfoData) dataTuple =
                    await EpicPlatformInterface.LoginWithCredentials(_platformInterface, credentials, cancellationToken);

                socialData = new EpicSocialData(dataTuple.productUserID, dataTuple.userInfoData);
            }

            if (!useFallback)
            {
                // Recorded only after the external-auth login succeeded, so the next UI-less
                // sign-in for this platform and user passes the linked check.
                await SetPrimaryLinkedForCurrentPlatform(true, cancellationToken);
            }
            else
            {
                EpicLogger.LogWarn(
                    "Primary user does not have network token, fallback to PersistentAuth. " +
                    "(Did you forget to call RequestNetworkToken?)");

                (ProductUserId productUserID, UserInfoData userInfoData)? dataTuple = null;

                try
                {
                    var createUserCredentials = new Credentials
                    {
                        Type = LoginCredentialType.PersistentAuth,
                        ExternalType = ExternalCredentialType.Epic
                    };
                    // Persistent auth logs in without UI using a previously stored Epic login. A
                    // native failure here is only logged and leaves dataTuple null, which triggers
                    // the next step.
                    dataTuple = await EpicPlatformInterface.LoginWithCredentials(_platformInterface, createUserCredentials, cancellationToken);
                }
                catch (EpicNativeException e)
                {
                    EpicLogger.LogInfo($"Failed login through PersistentAuth ({e.Result}), " +
                                       "trying AccountPortal...");
                }

                // With allowUI false, a failed persistent auth ends in AuthenticationFailed. With
                // allowUI true the account portal is tried, and any native failure there,
                // cancellation included, is also wrapped as AuthenticationFailed, so
                // SignInPrimary's Canceled mapping does not apply to it.
                if (dataTuple == null)
                {
                    if (!allowUI)
                    {
                        throw new PlatformErrorException(new PlatformError(SocialErrorCode.AuthenticationFailed));
                    }

                    // fallback to login via account portal, only if AllowUI == true and PersistentAuth failed
                    try
                    {
                        var accountPortalCredentials = new Credentials
                        {
                            Type = LoginCredentialType.AccountPortal,
                            ExternalType = ExternalCredentialType.Epic
                        };
                        dataTuple = await EpicPlatformInterface.LoginWithCredentials(_platformInterface, accountPortalCredentials, cancellationToken);
                    }
                    catch (EpicNativeException e)
                    {
                        EpicLogger.LogWarn($"Failed login through AccountPortal ({e.Result})");

                        throw new PlatformErrorException(new PlatformError(SocialErrorCode.AuthenticationFailed));
                    }
                }

                // The fallback path never touches the linked-user cache.
                socialData = new EpicSocialData(dataTuple.Value.productUserID, dataTuple.Value.userInfoData);
            }

            // The same primary user object is reused on refresh, so its social data is replaced
            // with the new login result.
            SignedInUser = _platformManager.PrimaryUser;
            SignedInUser.SetSocialData(socialData);
        }

        /// <summary>
        /// No-op when nobody is signed in. Listeners get SigningOut while the social data is still
        /// attached, and SignedOut after it has been cleared. Removing the cache link means the
        /// next UI-less Steam-ticket sign-in for this user fails until a sign-in with UI links it
        /// again.
        /// </summary>
        public async UniTask SignOut(CancellationToken cancellationToken = default)
        {
            if (SignedInUser == null)
                return;

            // unsubscribe from events
            SetInviteCallbackRegistered(false);
            OnUserEvent?.Invoke(this, SocialUserEventType.SigningOut);

            // Non-null only after a successful SignInPrimary; removing it stops auth expiration
            // from starting a refresh after logout.
            if (_notifyAuthExpirationHandle != null)
            {
                _platformInterface.GetConnectInterface().RemoveNotifyAuthExpiration(_notifyAuthExpirationHandle.Value);
            }

            // Logout is keyed by the Epic account ID from UserInfoData, not by the product user
            // ID.
            EpicAccountId userID = SignedInUser.GetSocialData<EpicSocialData>().UserInfoData.UserId;

            await EpicPlatformInterface.Logout(_platformInterface, userID, cancellationToken);
            await SetPrimaryLinkedForCurrentPlatform(false, cancellationToken);

            SignedInUser.SetSocialData<EpicSocialData>(null);
            SignedInUser = null;

            OnUserEvent?.Invoke(this, SocialUserEventType.SignedOut);
        }

        /// <summary>
        /// Builds one presence string from the title, plus " - " and the details when there are
        /// any. Overrides in dynamicData take precedence over the activity's keys, and a missing
        /// details key means no details. For example, title "In Lobby" with details "Waiting" gives
        /// "In Lobby - Waiting", and without details it gives "In Lobby".
        /// </summary>
        public async UniTask SetActivity(IActivityDefinition activity, DynamicActivityData dynamicData, CancellationToken cancellationToken = default)
        {
            EpicSocialData socialData = GetSocialDataOrThrow();

            ActivityString title = dynamicData.OverrideTitle ?? new ActivityString(ActivityStringType.LocalizedText, activity.TitleKey);
            ActivityString? details = dynamicData.OverrideDetails ??
                                      (activity.DetailsKey != null ? new ActivityString(ActivityStringType.LocalizedText, activity.DetailsKey) : null);

            string detailsText = details?.Resolve(_localizationManager);
            string presence = title.Resolve(_localizationManager) + (detailsText == null ? "" : " - " + detailsText);

            await EpicPlatformInterface.SetPresence(_platformInterface, socialData.UserInfoData.UserId, presence, cancellationToken);

            // The connect string becomes the custom invite payload, with null turned into an empty
            // string.
            EpicPlatformInterface.SetCustomInvite(_platformInterface, socialData.ProductUserID, dynamicData.ConnectString ?? "");
        }

        public async UniTask StopCurrentActivity(ActivityResult result, CancellationToken cancellationToken = default)
        {
            EpicSocialData socialData = GetSocialDataOrThrow();

            // Presence and the invite payload are both cleared by setting them to empty strings.
            await EpicPlatformInterface.SetPresence(_platformInterface, socialData.UserInfoData.UserId, "", cancellationToken);

            EpicPlatformInterface.SetCustomInvite(_platformInterface, socialData.ProductUserID, "");
        }

        /// <summary>
        /// Checks run in this order: feature support, then the connect string, then sign-in state.
        /// An unsupported platform is therefore reported before argument or sign-in errors.
        /// </summary>
        public UniTask InviteFriendsWithOverlay(string connectString, CancellationToken cancellationToken = default)
        {
            ValidateSupportsFeatureOrThrow(SocialManagerFeature.OverlayInvites);
            ValidateConnectStringOrThrow(connectString);

            EpicSocialData socialData = GetSocialDataOrThrow();

            return EpicPlatformInterface.InviteFriendsWithOverlay(_platformInterface, socialData.UserInfoData.UserId, socialData.ProductUserID, connectString, cancellationToken);
        }

        /// <summary>
        /// Values are copied out of the ref parameter first, because a C# lambda cannot capture a
        /// ref parameter. Outside a sign-in, received invites are only logged; any later acceptance
        /// is handled by HandleCustomInviteAccepted.
        /// </summary>
        private void HandleCustomInviteReceived(ref OnCustomInviteReceivedCallbackInfo data)
        {
            var payload = data.Payload;
            EpicLogger.LogVerbose($"{nameof(HandleCustomInviteReceived)} {payload}");

            // A Success result is recorded so that FinalizeInvite later reports the invite as
            // processed successfully to the SDK.
            var finalizeInviteOpts = new FinalizeInviteOptions
            {
                TargetUserId = data.TargetUserId,
                LocalUserId = data.LocalUserId,
                CustomInviteId = data.CustomInviteId,
                ProcessingResult = Result.Success
            };

            // offload to main thread
            PerformOnMainThread(() =>
            {
                // if not signing in, there is nothing to hold on to
                if (!_signingIn)
                    return;

                // user is still in the process of signing in, so store invite opts and exit
                _signInInviteOpts = finalizeInviteOpts;
                // Overwrites any earlier buffered invite, so only the latest invite received
                // during sign-in gets delivered.
                _signInInvitePayload = payload;
            }).Forget();
        }

        /// <summary>
        /// Copies the callback data for the same ref-capture reason as the received handler, then
        /// finalizes on the main thread, which raises OnGameInviteAccepted with the payload.
        /// </summary>
        private void HandleCustomInviteAccepted(ref OnCustomInviteAcceptedCallbackInfo data)
        {
            var payload = data.Payload;
            EpicLogger.LogVerbose($"{nameof(HandleCustomInviteAccepted)} {payload}");

            var finalizeInviteOpts = new FinalizeInviteOptions
            {
                TargetUserId = data.TargetUserId,
                LocalUserId = data.LocalUserId,
                CustomInviteId = data.CustomInviteId,
                ProcessingResult = Result.Success
            };

            // offload to main thread
            PerformOnMainThread(() =>
            {
                // Acceptances during sign-in are dropped; an invite buffered by the received
                // handler is delivered by SignInPrimary instead.
                if (_signingIn)
                    return;

                FinalizeInvite(finalizeInviteOpts, payload);
            }).Forget();
        }

        /// <summary>
        /// Reports the invite as handled to the SDK and throws on any non-success result; in that
        /// case OnGameInviteAccepted is not raised.
        /// </summary>
        private void FinalizeInvite(FinalizeInviteOptions inviteOptions, string payload)
        {
            EpicLogger.LogVerbose($"Finalizing invite with payload {payload}");

            EpicInternalUtility.ThrowIfNotSuccess(
                _platformInterface.GetCustomInvitesInterface().FinalizeInvite(ref inviteOptions));

            OnGameInviteAccepted?.Invoke(this, payload);
        }

        /// <summary>
        /// The action runs on Unity's main thread. Callers fire and forget this, so exceptions from
        /// the action go to UniTask's unobserved-exception handling, not back to the SDK callback.
        /// </summary>
        private async UniTask PerformOnMainThread(Action action)
        {
            await UniTask.SwitchToMainThread(_cancellationTokenSourceOnDispose.Token);

            action();
        }

        // -------------------------------------------
        // Validation Helpers
        // -------------------------------------------
        private void ValidatePrimaryUserExistsOrThrow()
        {
            // Every path that reads the primary user's native ID or social data depends on this
            // precondition.
            if (_platformManager.PrimaryUser == null)
                throw new InvalidOperationException("Primary user does not exist (did you forget to call RequestPrimaryUser?)");
        }

        /// <summary>
        /// Requires both the primary user and SignedInUser to exist, and returns whatever
        /// SignInInternal attached to the user.
        /// </summary>
        private EpicSocialData GetSocialDataOrThrow()
        {
            ValidatePrimaryUserExistsOrThrow();

            if (SignedInUser == null)
                throw new InvalidOperationException("Primary user has not been signed in (did you forget to call SignInPrimary)?");

            return SignedInUser.GetSocialData<EpicSocialData>();
        }

        private void ValidateSupportsFeatureOrThrow(SocialManagerFeature feature)
        {
            // The message names the current Unity runtime platform to show why the feature was
            // rejected.
            if (!SupportsFeature(feature))
                throw new NotSupportedException($"{nameof(EpicSocialManager)} does not support {feature} on platform {Application.platform}.");
        }

        private static void ValidateConnectStringOrThrow(string connectString)
        {
            // Rejects null, empty and whitespace-only strings alike, because an empty payload is
            // what clears the invite elsewhere.
            if (string.IsNullOrWhiteSpace(connectString))
                throw new ArgumentException($"{nameof(connectString)} was null, empty, or whitespace.", nameof(connectString));
        }

        /// <summary>
        /// True when the cache holds an entry for the current platform name and primary native ID;
        /// the cache file is read at most once.
        /// </summary>
        private async UniTask<bool> PrimaryIsLinkedForCurrentPlatform(CancellationToken cancellationToken)
        {
            // load cache file to check if user was previously logged in while offline
            await LoadCachedDataIfNecessary(cancellationToken);

            // check if cache data has primary user default locally
            return IndexOfPrimaryCachedData() != -1;
        }

        /// <summary>
        /// Adds or removes the entry only when the state actually changes, and writes the file only
        /// then. For example, linking an already linked user does no file I/O.
        /// </summary>
        private async UniTask SetPrimaryLinkedForCurrentPlatform(bool linked, CancellationToken cancellationToken)
        {
            // load cache file to check if user was previously logged in while offline
            await LoadCachedDataIfNecessary(cancellationToken);

            var index = IndexOfPrimaryCachedData();
            if (linked && index == -1)
            {
                _cacheData.LinkedUsers.Add(new CachedUserData
                {
                    Platform = _platformManager.PlatformName,
                    UserID = ((INativeLocalUser)_platformManager.PrimaryUser).NativeID.StringValue
                });
                await SaveCachedData(cancellationToken);
            }
            else if (!linked && index != -1)
            {
                _cacheData.LinkedUsers.RemoveAt(index);
                await SaveCachedData(cancellationToken);
            }
        }

        // -------------------------------------------
        // Token Refresh
        // -------------------------------------------
        private void HandleAuthExpiration(ref AuthExpirationCallbackInfo data)
        {
            // Skipped when the platform interface was not created by Initialize here.
            if (!_weOwnPlatformInterface)
                return;

            EpicLogger.LogInfo("Auth expired, refreshing login...");
            RefreshLogin(_cancellationTokenSourceOnDispose.Token).Forget();
        }

        /// <summary>
        /// Repeats the UI-less sign-in with a fresh network token and, unlike SignInPrimary,
        /// disposes the token scope after success as well. Token request errors other than
        /// ArgumentException or Unsupported propagate out of this UniTaskVoid, while any login
        /// failure is logged and followed by a detached sign-out.
        /// </summary>
        private async UniTaskVoid RefreshLogin(CancellationToken cancellationToken)
        {
            NetworkTokenScope networkTokenScope = null;

            try
            {
                // load network token again if possible
                networkTokenScope = await _platformManager.RequestNetworkToken(
                    NativeLocalUserKey.PrimaryUser,
                    new RequestNetworkTokenParams
                    {
                        AllowUI = false,
                        AuthTicketIdentifier = AUTH_TICKET_IDENTIFIER
                    },
                    cancellationToken);
            }
            catch (ArgumentException)
            {
                networkTokenScope = null;
            }
            catch (PlatformErrorException e)
            {
                if (!e.Error.Is(PlatformErrorCode.Unsupported))
                    throw;

                networkTokenScope = null;
            }

            try
            {
                // With allowUI false, the token path requires the cached link, and without a token
                // only persistent auth is tried.
                await SignInInternal(networkTokenScope != null, false, cancellationToken);

                networkTokenScope?.Dispose();
            }
            catch (Exception exception)
            {
                EpicLogger.LogError($"Refreshing credentials failed, will log out. Message: {exception.Message}");

                // The scope is disposed before signing out, so the token is not held while the
                // logout runs.
                networkTokenScope?.Dispose();

                // try logging out here
                SignOut(cancellationToken).Forget();
            }
        }

        // -------------------------------------------
        // Cached Data Support
        // -------------------------------------------
        private int IndexOfPrimaryCachedData()
        {
            // Linear search on both fields that returns the first match or -1. It requires the
            // cache to be loaded and the primary user to implement INativeLocalUser.
            string currentPlatform = _platformManager.PlatformName;
            string primaryUserID = ((INativeLocalUser)_platformManager.PrimaryUser).NativeID.StringValue;

            for (int i = 0; i < _cacheData.LinkedUsers.Count; i++)
            {
                CachedUserData cachedUserData = _cacheData.LinkedUsers[i];
                if (cachedUserData.Platform == currentPlatform &&
                    cachedUserData.UserID == primaryUserID)
                {
                    return i;
                }
            }

            return -1;
        }


        /// <summary>
        /// Any exception during load or parse leaves an empty cache, so for example a first run
        /// without the file behaves as if no users are linked. Once loaded, the file is not read
        /// again.
        /// </summary>
        private async UniTask LoadCachedDataIfNecessary(CancellationToken cancellationToken)
        {
            if (_cacheData != null)
                return;

            FileSystemPath cachePath = new FileSystemPath(CACHED_DATA_FILE_NAME);
            try
            {
                byte[] fileBytes = await _fileSystemManager.LoadBytes(cachePath, cancellationToken);
                string json = System.Text.Encoding.UTF8.GetString(fileBytes);

                _cacheData = JsonUtility.FromJson<CacheData>(json);
            }
            catch (Exception)
            {
                _cacheData = new CacheData();
            }
        }

        /// <summary>
        /// Overwrites the whole file with the current in-memory list as UTF-8 JSON; write failures
        /// propagate to the caller.
        /// </summary>
        private async UniTask SaveCachedData(CancellationToken cancellationToken)
        {
            FileSystemPath cachedPath = new FileSystemPath(CACHED_DATA_FILE_NAME);

            // serialize and write bytes
            string json = JsonUtility.ToJson(_cacheData);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(json);

            await _fileSystemManager.WriteBytes(cachedPath, bytes, cancellationToken);
        }
    }

    
}
