/*
 * Draws the game's whole immediate-mode interface from one Unity component: the account portal,
 * race setup pages, online lobby and spectator screens, the per-player race HUD, the pit service
 * panel, the pause menu and the results screens. OnGUI scales a virtual canvas of at least
 * 1600×900 into MobileDrive.Area. It then picks one screen from the game and online state and
 * hands off to it. Every screen draws through the shared Rect, T and Button helpers, whose GUI
 * styles Init must build first. Form text, setup page, pit selections and result paging persist in
 * fields across frames. Race and account data is read from, and written back through, the
 * RacingGame reference, while Update separately smooths the displayed tyre speed index.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

namespace FentaTra
{
    /// <summary>
    /// Both OnGUI and Update return early until the public game field is assigned, so nothing is
    /// drawn without it.
    /// </summary>
    public sealed class RaceHUD : MonoBehaviour
    {
        /// <summary>
        /// Text buffers for the portal and profile forms. filterInput starts as "3" and is replaced
        /// by the account's lap filter the first time ProfilePage sees a new profileId; clearing
        /// profileId forces that reload.
        /// </summary>
        string accountId = "", password = "", teamName = "", filterInput = "3", profileId = "";
        /// <summary>
        /// setupPage chooses between the track and mode page (0) and the vehicle and tyre page (1)
        /// inside Settings. setupPlayer is set back to 0 each time the vehicle page draws.
        /// </summary>
        int profileSkin = 0, setupPage = 0, setupPlayer = 0;
        /// <summary>
        /// Left edge of the centred 1600-wide group. For example, W = 2000 gives (2000 - 1600) / 2
        /// = 200.
        /// </summary>
        float portalOffset;
        bool passwordVisible = false;
        bool keyboardUpper = false;
        string authActive = "account";
        /// <summary>
        /// Index of the mobile control being dragged on the layout page, or -1 when nothing is
        /// held. Changing a drive mode also resets it, so a drag cannot carry over to a control
        /// that is no longer shown.
        /// </summary>
        int controlDrag = -1;
        Texture2D ersDisc;
        /// <summary>
        /// Cache for PersonalPaceSummary, keyed on owner and track and refreshed on a two-second
        /// unscaled timer.
        /// </summary>
        string paceOwner = "", paceTrack = "", paceSummary = "";
        float nextPaceRead;
        /// <summary>
        /// Layout for the optional update banner. When it is present, the setup action row moves up
        /// from 817 to 791 and the warning line moves up from 782 to 760, so both stay clear of the
        /// banner's 858–894 band.
        /// </summary>
        const float UpdateBannerTop = 858f, UpdateBannerHeight = 36f;
        const float SetupActionsRowWithBanner = 791f, SetupActionsRowWithoutBanner = 817f;
        const float SetupWarningMessageTopWithBanner = 760f, SetupWarningMessageTopWithoutBanner = 782f;
        readonly Color electric = new Color(0.12f, 0.93f, 1f);
        /// <summary>
        /// Caches Resources lookups by id. A missing image is stored as null, so TryGetValue still
        /// succeeds and the load is not retried every frame.
        /// </summary>
        readonly Dictionary<string, Texture2D> menuPreviews = new Dictionary<string, Texture2D>();
        readonly Color cardInk = new Color(0.06f, 0.085f, 0.115f);
        readonly Color cardBorder = new Color(0.23f, 0.29f, 0.35f);
        readonly Color readableMuted = new Color(0.75f, 0.81f, 0.86f);
        readonly Dictionary<string, Texture2D> metalControls = new Dictionary<string, Texture2D>();
        /// <summary>
        /// One-shot request set by OpenChatInput. OnlineField clears it after the next Repaint,
        /// once focus and IME composition have been pushed to the active field.
        /// </summary>
        bool nativeChatFocus;
        bool netUpper = false, netKeyboard = false;
        /// <summary>
        /// Names the online text field that the on-screen keyboard edits. The same strings serve as
        /// GUI control names and as SetOnlineField keys, so the three must stay in step.
        /// </summary>
        string netActive = "netfriend";
        string netFriend = "", netDirect = "", netRoomText = "", netPeer = "", shownRoom = "";
        int friendPage = 0;
        bool requestTab = false;
        Vector2 directScroll, roomScroll;
        /// <summary>
        /// Lap count shown in the online steppers. OnlineLobby overwrites it from the room every
        /// frame, so a local change only persists once the server echoes it back.
        /// </summary>
        int netLaps = 5;
        /// <summary>
        /// Race id for which netLaps was last taken from the room on the results screen.
        /// </summary>
        string resultRace = "";
        public RacingGame game;
        Texture2D startLens;
        Color ink = new Color(0.022f, 0.033f, 0.047f, .97f), muted = new Color(.68f, .75f, .8f), white = new Color(.95f, .97f, .96f), orange = new Color(1, .48f, .05f), blue = new Color(.23f, .75f, 1), lockedRed = new Color(.34f, .055f, .065f, .98f);
        Texture2D lockIcon;
        GUIStyle text, button, field;
        /// <summary>
        /// Smoothed per-player speed index shown on the HUD, plus the tyre installation it was last
        /// snapped to. There are two slots, one for each local player.
        /// </summary>
        float[] shownIndex = { 1, 1 };
        int[] shownSet = { -1, -1 };
        /// <summary>
        /// Virtual canvas size and UI scale, recomputed at the top of every OnGUI pass.
        /// </summary>
        float W, H, scale;
        int resultPlayer, resultPage;
        GUIContent labelContent = new GUIContent();
        /// <summary>
        /// Ranked car order reused across frames; FillRanked refills it before the player HUDs read
        /// it.
        /// </summary>
        List<RaceCar> hudOrder = new List<RaceCar>(8);
        /// <summary>
        /// Pit selection per player: pitChoice is -1 to keep the current tyres, or a tyre kind
        /// index. pitEditing records that the selection was reset for the current stop.
        /// </summary>
        int[] pitChoice = { -1, -1 };
        bool[] pitRepair = new bool[2];
        bool[] pitEditing = new bool[2];
        Vector2 profileScroll;

        /// <summary>
        /// Returns how far to lift a form so its active field clears an on-screen keyboard. If no
        /// keyboard height is reported, 42% of the viewport is assumed. Example: viewport 900 and
        /// height 0 give 378, so the keyboard top is 522; a field ending at 600 needs 600 + 24 -
        /// 522 = 102. A field ending above 498 gives 0, and the lift is capped at 260.
        /// </summary>
        public static float KeyboardLift(float viewportHeight, float keyboardHeight, float activeBottom)
        {
            float usableKeyboardHeight = keyboardHeight > 1f
                ? keyboardHeight : viewportHeight * .42f;
            float keyboardTop = viewportHeight - usableKeyboardHeight;
            return Mathf.Clamp(activeBottom + 24 - keyboardTop, 0, 260);
        }
        /// <summary>
        /// Appends a typed key to a bounded buffer. Null is treated as empty, and an empty key or a
        /// full buffer returns the text unchanged. In account mode only the first character is
        /// checked against letters, digits and underscore. Example: "abc" with max 5 and key "xyz"
        /// gives "abcxy", because only the remaining capacity is taken.
        /// </summary>
        public static string AuthAppend(string current, string key, int max, bool account)
        {
            current = current ?? "";
            if (string.IsNullOrEmpty(key) || current.Length >= max) return current;
            char c = key[0];
            if (account && !(c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' || c == '_')) return current;
            return current + key.Substring(0, Mathf.Min(key.Length, max - current.Length));
        }
        /// <summary>
        /// Drops the last UTF-16 character; null or empty returns "".
        /// </summary>
        public static string AuthDelete(string current)
        {
            return string.IsNullOrEmpty(current) ? "" : current.Substring(0, current.Length - 1);
        }
        void PollMobileKeyboard()
        {
        }
        float MobileFormLift()
        {
            return 0;
        }
        void MobileKeyboardBar()
        {
        }
        void FieldsBegin()
        {
        }
        void FieldsEnd()
        {
        }

        /// <summary>
        /// JSON payload for SetPortalField. JsonUtility needs the Serializable attribute and public
        /// fields to fill it.
        /// </summary>
        [Serializable] sealed class FieldChange { public string key; public string value; }

        /// <summary>
        /// Applies one {key, value} change to a form buffer. The four portal keys are handled here;
        /// any other key falls through to SetOnlineField, which ignores names it does not know.
        /// </summary>
        public void SetPortalField(string json)
        {
            var change = JsonUtility.FromJson<FieldChange>(json);
            switch (change.key)
            {
                case "account": accountId = change.value; break;
                case "password": password = change.value; break;
                case "team": teamName = change.value; break;
                case "filter": filterInput = change.value; break;
                default: SetOnlineField(change.key, change.value); break;
            }
        }

        /// <summary>
        /// Draws a named text or password field and returns the edited text. The control is named
        /// after the key, so GUI.FocusControl(key) in OnlineField and OpenChatInput can target it.
        /// Null input is drawn as empty, and max limits length inside the GUI control.
        /// </summary>
        string Field(string key, string label, string value, float x, float y,
            float w, float h, int max = 128, bool secret = false)
        {
            value = value ?? "";
            GUI.SetNextControlName(key);
            return secret
                ? GUI.PasswordField(new Rect(x, y, w, h), value, '●', max, field)
                : GUI.TextField(new Rect(x, y, w, h), value, max, field);
        }

        /// <summary>
        /// Draws the account portal inside a centred 1600-wide group. Online, Controls, Settings
        /// and Profile are delegated to their own methods; Entry, Register and Login are drawn
        /// inline. Each early return closes the group first, so BeginGroup and EndGroup stay
        /// paired.
        /// </summary>
        void Portal()
        {
            var accounts = game.accounts;
            // Nothing is drawn until the account client exists.
            if (accounts == null) return;
            portalOffset = (W - 1600) / 2; Rect(0, 0, W, H, ink);
            GUI.BeginGroup(new Rect(portalOffset, 0, 1600, H));
            T("FORMULA GRAND PRIX", 55, 23, 900, 30, 19, orange);
            T(GameIdentity.Name, 50, 65, 1050, 66, 47, white);
            if (accounts.Page == PortalPage.Online) { OnlinePortal(); GUI.EndGroup(); return; }
            if (accounts.Page == PortalPage.Controls) { ControlsPage(); GUI.EndGroup(); return; }
            if (accounts.Page == PortalPage.Settings) { Settings(); GUI.EndGroup(); return; }
            if (accounts.Page == PortalPage.Profile) { ProfilePage(); GUI.EndGroup(); return; }
            T("单人赛与竞技 · 八支车队 · 个人成绩", 57, 142, 1450, 35, 25, muted);
            if (accounts.Page == PortalPage.Entry)
            {
                T("选择进入方式", 455, 257, 690, 50, 34, white);
                GUI.enabled = true;
                if (Button("游客游玩", 455, 337, 690, 68, true, 28)) accounts.Guest();
                // Switching to register or login clears the old message and any typed password.
                if (Button("注册", 455, 433, 326, 62, false, 27)) { accounts.Page = PortalPage.Register; accounts.Message = ""; password = ""; authActive = "account"; }
                if (Button("登录", 804, 433, 341, 62, false, 27)) { accounts.Page = PortalPage.Login; accounts.Message = ""; password = ""; authActive = "account"; }
                GUI.enabled = true;
                if (Button("订阅页面", 455, 524, 690, 52, false, 24)) accounts.Subscribe();
                T("游客无需账号；本场成绩不合并到后续账号", 455, 594, 850, 42, 22, muted);
            }
            else
            {
                // Every form row subtracts the same lift, so the whole form moves as one block.
                float mobileLift = MobileFormLift();
                bool register = accounts.Page == PortalPage.Register;
                T(register ? "注册赛车账号" : "登录赛车账号", 455, 219 - mobileLift, 690, 54, 34, white);
                T("唯一 ID（3–24位字母、数字或下划线）", 455, 291 - mobileLift, 850, 35, 23, muted);
                accountId = Field("account", "账号 ID", accountId, 455, 335 - mobileLift, 690, 56, 24);
                T("密码（8–128个字符）", 455, 410 - mobileLift, 800, 35, 23, muted);
                password = Field("password", "密码", password, 455, 451 - mobileLift, 690, 56, 128, true);
                // Submit and back buttons are disabled while a request is in flight; GUI.enabled
                // is restored afterwards so later pages are unaffected.
                GUI.enabled = !accounts.Busy;
                // The ID is trimmed before sending, and the password buffer is cleared as soon as
                // the request is started.
                if (Button(register ? "注册并登录" : "登录", 455, 550 - mobileLift, 690, 60, true, 26)) { accounts.Authenticate(accountId.Trim(), password, register); password = ""; }
                if (register) { if (Button("返回", 455, 636 - mobileLift, 690, 52)) accounts.Page = PortalPage.Entry; }
                else { if (Button("返回", 455, 636 - mobileLift, 326, 52)) accounts.Page = PortalPage.Entry; if (Button("订阅页面", 804, 636 - mobileLift, 341, 52)) accounts.Subscribe(); }
                GUI.enabled = true;
                MobileKeyboardBar();
            }
            // Shared status line; its text is set by the account client and by LockedMode.
            T(accounts.Message, 110, 745, 1380, 85, 24, orange, TextAnchor.MiddleCenter);
            T("账号与成绩保存在网站服务器；密码经过服务端安全哈希", 100, 850, 1400, 30, 19, muted, TextAnchor.MiddleCenter);
            GUI.EndGroup();
        }

        /// <summary>
        /// Decides whether a guest may pick a track. Logged-in players pass; guests are blocked
        /// only in Competitive on any index above 0. Example: a guest on Competitive index 2 gets
        /// true, while Time Trial index 2 gets false.
        /// </summary>
        public static bool GuestTrackLocked(bool loggedIn, RaceMode mode, int trackIndex)
        {
            return !loggedIn && mode == RaceMode.Competitive && trackIndex > 0;
        }

        /// <summary>
        /// Switches mode for members, or for guests who are not logged in when guestAllowed is set.
        /// Logged-in non-members go to LockedMode instead. A guest entering Competitive is moved to
        /// the "soltero" track if another one was selected.
        /// </summary>
        void ModeAccess(RaceMode mode, bool guestAllowed)
        {
            var accounts = game.accounts;
            if (accounts.Member || (!accounts.LoggedIn && guestAllowed))
            {
                game.SetMode(mode);
                if (!accounts.LoggedIn && mode == RaceMode.Competitive && game.setup.trackId != "soltero")
                    game.SelectTrack("soltero");
            }
            else LockedMode();
        }

        /// <summary>
        /// A guest only sees a prompt. A logged-in non-member gets the membership message and the
        /// subscribe page is opened.
        /// </summary>
        void LockedMode()
        {
            var accounts = game.accounts;
            if (!accounts.LoggedIn) { accounts.Message = "仅登录可开启"; return; }
            accounts.Message = "此账号尚未开通会员，请在订阅页面扫码支付并备注游戏账号名称。";
            accounts.Subscribe();
        }

        /// <summary>
        /// Layout editor for the touch controls in 1600×H coordinates, the same space ControlRect
        /// and SaveLocal use. Controls are drawn first; a MouseDown inside one starts a drag,
        /// MouseDrag moves it and MouseUp anywhere ends it. Guests are sent back to the entry page.
        /// </summary>
        void ControlsPage()
        {
            var accounts = game.accounts;
            if (!accounts.LoggedIn) { accounts.Page = PortalPage.Entry; return; }
            T("安卓按键布局", 55, 132, 900, 48, 32, white);
            T("选择驾驶方式；拖动下方控件调整位置。方形摇杆仅左右滑动，松手回正；一体滑块上推油门、下拉刹车，松手回中。", 55, 181, 1440, 38, 22, muted);
            Rect(35, 378, 1530, H - 396, new Color(.035f, .055f, .075f, .92f));
            T("布局预览 · 拖动控件调整位置", 65, 385, 700, 34, 20, muted);
            T("转向方式", 55, 285, 145, 44, 23, white);
            var steeringNames = new[] { "左右键", "方形摇杆" };
            var steeringChoices = new[] { SteeringControl.Buttons, SteeringControl.Joystick };
            for (int i = 0; i < steeringNames.Length; i++)
                if (Button(steeringNames[i], 195 + i * 305, 285, 293, 44,
                    MobileDrive.Steering == steeringChoices[i], 22))
                { controlDrag = -1; MobileDrive.SetModes(steeringChoices[i], MobileDrive.Throttle); }
            T("踏板方式", 835, 285, 130, 44, 23, white);
            var throttleNames = new[] { "固定", "可调节", "油刹一体" };
            // The button index is cast straight to ThrottleControl, so the three names are listed
            // in the enum's value order.
            for (int i = 0; i < 3; i++)
                if (Button(throttleNames[i], 970 + i * 195, 285, 185, 44,
                    (int)MobileDrive.Throttle == i, 22))
                { controlDrag = -1; MobileDrive.SetModes(MobileDrive.Steering, (ThrottleControl)i); }
            T(MobileDrive.Throttle == ThrottleControl.Combined
                ? "一体滑块：上推逐渐加大油门 · 下拉逐渐加大刹车 · 松手自动回中，油门和刹车归零"
                : "固定：按住全油门    可调节：从滑块起点向右滑动，越往右油门越深", 55, 336, 1490, 30, 21, muted);
            var currentEvent = Event.current;
            // Actions 0 to 3 are tested in order. Event.Use stops the press from also reaching
            // buttons drawn later in the same event.
            for (int action = 0; action < 4; action++)
            {
                if (!MobileDrive.Visible(action)) continue;
                var controlArea = MobileDrive.ControlRect(action, 1600, H);
                DrawMobileControl(action, controlArea, action == controlDrag);
                if (currentEvent.type == EventType.MouseDown && controlArea.Contains(currentEvent.mousePosition))
                { controlDrag = action; currentEvent.Use(); }
            }
            // Moves the button so its offset from the control rect's centre is kept relative to
            // the pointer. If both centres coincide, the button centre simply follows the pointer.
            if (controlDrag >= 0 && currentEvent.type == EventType.MouseDrag)
            {
                var controlArea = MobileDrive.ControlRect(controlDrag, 1600, H);
                var buttonArea = MobileDrive.ButtonRect(controlDrag, 1600, H);
                MobileDrive.SetButtonCentre(controlDrag,
                    currentEvent.mousePosition + buttonArea.center - controlArea.center, 1600, H);
                currentEvent.Use();
            }
            if (currentEvent.type == EventType.MouseUp) controlDrag = -1;
            if (Button("恢复默认", 55, 220, 240, 48)) MobileDrive.ResetLayout();
            GUI.enabled = !accounts.Busy;
            // Saving writes the encoded layout to local storage and also sends it to the account.
            if (Button(ControlReview.Enabled ? "保存测试设置" : "保存到账号", 315, 220, 340, 48, true, 24))
            {
                string layout = MobileDrive.EncodeLayout(1600, H);
                MobileDrive.SaveLocal(1600, H);
                accounts.SaveControls(layout);
            }
            GUI.enabled = true;
            if (Button("返回比赛设置", 1250, 220, 295, 48))
            { controlDrag = -1; accounts.Page = PortalPage.Settings; }
            T(accounts.Message, 690, 220, 530, 48, 20, orange, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Team and tyre card for one player slot. A slot is human for player 0, or for both slots
        /// in two-player setups. Player 0's team buttons are locked when the account has its own
        /// team outside LocalDuel. AI slots only show a summary and return early.
        /// </summary>
        void TeamCard(int p, float x, float y)
        {
            bool human = p == 0 || game.setup.players == 2;
            bool myHumanTeam = p == 0 && (game.accounts.LoggedIn && game.accounts.User.has_team && game.setup.mode != RaceMode.LocalDuel);
            Rect(x, y, 720, 343, new Color(.065f, .09f, .12f));
            T(human ? "玩家 " + (p + 1) + (myHumanTeam ? " · " + game.accounts.User.team : "")
                : game.setup.mode == RaceMode.TimeTrial ? "单人赛" : "7支AI车队",
                x + 19, y + 11, 680, 36, 27, human ? PlayerColor(p) : muted);
            if (!human)
            {
                T(game.setup.mode == RaceMode.TimeTrial ? "赛道上没有AI或其他车队。"
                    : "8支车队同场竞技，争夺领奖台。", x + 22, y + 86, 672, 42, 23, white);
                T("↑ ↓ ← → 驾驶 · C切换视角 · R复位", x + 22, y + 142, 670, 40, 22, muted);
                T("AI全程竞速，不进站", x + 22, y + 199, 670, 40, 22, muted);
                return;
            }
            // Eight team buttons in two columns of 342 px and four rows of 45 px. For example, t =
            // 5 lands in column 1, row 2. A team already held by the other human is disabled.
            for (int t = 0; t < 8; t++)
            {
                float cx = x + 18 + (t % 2) * 342, cy = y + 59 + (t / 2) * 45;
                bool selectedElsewhere = game.setup.players == 2 && game.setup.teams[1 - p] == t;
                GUI.enabled = !myHumanTeam && !selectedElsewhere;
                if (Button(RaceSetup.Labels[t], cx, cy, 329, 43, game.setup.teams[p] == t, 19)) game.ChooseTeam(p, t);
                GUI.enabled = true;
            }
            T("轮胎后数字＝速度指数（1.00× 为基础性能）", x + 20, y + 242, 678, 27, 18, muted);
            // The three dry tyre kinds with their fresh speed index, for example "1.05×" formatted
            // with two decimals.
            for (int i = 0; i < 3; i++)
            {
                var kind = (TyreKind)i;
                if (Button(TyreConfig.Label(kind) + " " + TyreConfig.NewIndex[i].ToString("F2") + "×",
                    x + 18 + i * 229, y + 273, 216, 39, game.setup.tyres[p] == kind, 20))
                    game.ChooseTyre(p, kind);
            }
            T("指数衰减：软胎最快 · 中胎其次 · 硬胎最慢", x + 20, y + 316, 678, 24, 18, muted);
        }

        /// <summary>
        /// Profile page, which shows team settings, track filters and two leaderboards. The local
        /// buffers are reloaded from the account whenever the signed-in id differs from profileId;
        /// Settings clears profileId before opening the page so the reload happens.
        /// </summary>
        void ProfilePage()
        {
            var accounts = game.accounts;
            if (!accounts.LoggedIn) { accounts.Page = PortalPage.Entry; return; }
            if (profileId != accounts.User.id)
            {
                profileId = accounts.User.id; teamName = accounts.User.team;
                profileSkin = accounts.User.skin; filterInput = accounts.FilterLaps.ToString();
            }
            T("个人主页 · ID " + accounts.User.id, 55, 132, 1200, 43, 28, white);
            T("车队名称", 55, 192, 170, 43, 23, muted);
            teamName = Field("team", "自定义车队名称", teamName, 220, 192, 845, 47, 24);
            GUI.enabled = !accounts.Busy;
            if (Button("保存车队资料", 1100, 192, 444, 48, true, 22)) accounts.SaveProfile(teamName, profileSkin);
            GUI.enabled = true;
            for (int i = 0; i < 8; i++) if (Button(RaceSetup.Labels[i], 55 + i * 188, 262, 177, 43, profileSkin == i, 16)) profileSkin = i;
            T("车队名称不改变登录ID；历史记录保留当时名称。", 55, 316, 1470, 31, 20, muted);
            T("单人赛总成绩排名 · 5圈 · " + TrackCatalog.Label(accounts.FilterTrack), 55, 409, 780, 39, 28, orange);
            T("竞技历史前三 · " + TrackCatalog.Label(accounts.FilterTrack), 882, 409, 650, 39, 27, blue);
            GUI.enabled = !accounts.Busy;
            // Track buttons share 1489 px equally. With six tracks each slot is about 248 px and
            // each button 8 px narrower. Picking a track stores the filter and reloads both
            // boards.
            for (int t=0;t<TrackCatalog.All.Length;t++) {
                var trackChoice=TrackCatalog.All[t]; float tw=1489f/TrackCatalog.All.Length;
                if(Button(trackChoice.Name,55+t*tw,357,tw-8,42,accounts.FilterTrack==trackChoice.Id,20)) { accounts.FilterTrack=trackChoice.Id; accounts.LoadBoards(); }
            }
            GUI.enabled = true;
            T("比赛圈数", 882, 454, 150, 36, 20, muted);
            filterInput = Field("filter", "竞技榜比赛圈数筛选", filterInput, 1034, 453, 145, 40, 4);
            GUI.enabled = !accounts.Busy;
            if (Button("筛选 / 刷新", 1200, 453, 344, 41, false, 20)) {
                // The lap filter is applied only when it parses as an integer in
                // 1..MaxHistoryLaps; otherwise just the status message changes.
                if (int.TryParse(filterInput, out int f) && f>0 && f<=RaceSetup.MaxHistoryLaps){ accounts.FilterLaps=f; accounts.LoadBoards(); }
                else accounts.Message="筛选圈数必须为1–9999的正整数";
            }
            GUI.enabled = true;
            T("排名  总用时          日期(UTC)       当时车队", 55, 462, 790, 33, 20, muted);
            T("名次   完赛时间       圈数 / 日期(UTC) / 当时车队", 882, 501, 680, 33, 18, muted);
            if (accounts.Trials.Length==0) T("暂无有效完整五圈总成绩", 55,512,780,40,23,muted);
            // Time trial rows sit 29 px apart from y = 501, one per entry in Trials.
            for(int i=0;i<accounts.Trials.Length;i++){var row=accounts.Trials[i];float y=501+i*29;T((i+1).ToString(),55,y,60,29,21,white);T(TimeText(row.seconds),116,y,178,29,21,white);T(DateText(row.date),304,y,222,29,18,muted);T(row.team,535,y,310,29,20,white);}
            if(accounts.Races.Length==0) T("该圈数暂无正常完赛记录",882,552,650,40,22,muted);
            // Race rows take 86 px each, with result and lap count above and date and team below.
            for(int i=0;i<accounts.Races.Length;i++){var row=accounts.Races[i];float y=542+i*86;T("第 "+row.rank+" 名   "+TimeText(row.seconds)+"   ·   "+row.laps+"圈",882,y,670,34,23,white);T(DateText(row.date)+"  ·  "+row.team,882,y+34,670,32,20,muted);}
            T(accounts.Message,55,802,1490,37,21,orange);
            if (Button("返回比赛设置", 55, 850, 540, 45, true, 23)) accounts.Page = PortalPage.Settings;
            // The designer link appears only for designer accounts and opens the API base plus a
            // fixed path.
            if (accounts.Designer && Button("设计者后台", 1210, 851, 334, 40, false, 20))
                Application.OpenURL(accounts.ApiUrl + "/online/designer");
            T("会员总成绩与五圈幽灵自动同步云端", 645, 851, 540, 35, 20, muted);
        }

        /// <summary>
        /// Makes an ISO-style timestamp readable by turning 'T' into a space and removing 'Z'. Null
        /// or empty gives "".
        /// </summary>
        static string DateText(string value){return string.IsNullOrEmpty(value)?"":value.Replace('T',' ').Replace("Z","");}

        /// <summary>
        /// Standings screen for the three-round championship. Rows come from cup.Standings(), and
        /// the player's team is highlighted. The next-round button stays disabled until the current
        /// round's points are recorded.
        /// </summary>
        void CupResults()
        {
            Rect(0, 0, W, H, ink); GUI.BeginGroup(new Rect((W - 1600) / 2, 0, 1600, H));
            var cup = game.championship;
            T(cup.Complete ? "三站联合积分赛 · 总冠军"
                : $"三站联合积分赛 · 第 {cup.Round + 1} / 3 站", 55, 33, 1490, 65, 42, white, TextAnchor.MiddleCenter);
            T($"{game.track.Definition.Name} · 每站 {cup.Laps} 圈 · "
                + (cup.Recorded ? "本站积分已计入" : "等待其他车队完赛，正在加速剩余比赛…"),
                80, 113, 1440, 43, 25, orange, TextAnchor.MiddleCenter);
            T("排名 / 车队", 90, 209, 610, 45, 25, muted);
            for (int t = 0; t < 3; t++)
                T(TrackCatalog.All[t].Name, 770 + t * 180, 209, 165, 45, 25, muted);
            T("总积分", 1340, 209, 180, 45, 25, orange);
            var standings = cup.Standings();
            for (int i = 0; i < standings.Count; i++)
            {
                var row = standings[i]; float y = 275 + i * 53;
                Color c = row.TeamId == game.Player.teamId ? orange : white;
                Rect(72, y - 2, 1450, 49, i % 2 == 0 ? new Color(.075f, .1f, .13f)
                    : new Color(.045f, .065f, .085f));
                T($"{i + 1}  {row.Name}", 91, y, 650, 43, 27, c);
                for (int t = 0; t < 3; t++)
                {
                    // Cell rule for round t. Rounds after the current one, and the current round
                    // before it is recorded, show a dash. Rank 0 shows DNF with zero points;
                    // otherwise points and place are shown. Example: Round = 1, not yet recorded,
                    // gives a value for t = 0 and dashes for t = 1 and 2.
                    string cell = t > cup.Round || (t == cup.Round && !cup.Recorded) ? "—"
                        : (row.RoundRanks[t] == 0 ? "DNF · 0"
                        : row.RoundPoints[t] + " (P" + row.RoundRanks[t] + ")");
                    T(cell, 770 + t * 180, y, 165, 43, 23, c);
                }
                T(row.Points.ToString(), 1350, y, 160, 43, 30, c);
            }
            if (cup.Complete && standings.Count > 0)
                T($"总冠军：{standings[0].Name}  ·  {standings[0].Points} 分",
                    100, 721, 1400, 49, 32, orange, TextAnchor.MiddleCenter);
            else
                T("完赛按 25 / 18 / 15 / 12 / 10 / 8 / 6 / 4 计分；退赛、无效完赛不计分",
                    80, 721, 1440, 40, 21, muted, TextAnchor.MiddleCenter);
            GUI.enabled = cup.Recorded;
            // The next track index is capped at 2, so the label stays inside the catalog after the
            // last round.
            if (Button(cup.Complete ? "再跑一次三站赛"
                    : "下一站 · " + TrackCatalog.All[Mathf.Min(2, cup.Round + 1)].Name,
                    260, 811, 510, 58, true, 28)) game.AdvanceChampionship();
            GUI.enabled = true;
            if (Button("结束积分赛 / 返回设置", 810, 811, 510, 58, false, 26))
                game.ReturnToMenu();
            GUI.EndGroup();
        }

        /// <summary>
        /// ERS ready notice, drawn only when ERSPresentation reports it ready. On touch devices a
        /// compact card sits under the speedometer; otherwise a panel sits to its left showing the
        /// release key for this player. Example: width 800 and speedWidth 231 give panelX = 800 -
        /// 231 - 242 - 32 = 295.
        /// </summary>
        void ERSStatus(int player, float width, float speedY, float speedWidth)
        {
            if (!ERSPresentation.Ready(game, player)) return;
            if (MobileDrive.Enabled)
            {
                float x = width - speedWidth - 17f, y = speedY + 113f;
                Rect(x, y, speedWidth, 62, new Color(0.018f, 0.07f, 0.105f, 0.98f));
                Rect(x, y, 4, 62, electric);
                T("ERS 已就绪", x + 10, y + 5, speedWidth - 20, 27, 23, electric, TextAnchor.MiddleCenter);
                T("点击油门左侧按钮", x + 10, y + 33, speedWidth - 20, 24, 16, white, TextAnchor.MiddleCenter);
                return;
            }
            float panelWidth = 242, panelHeight = 138;
            float panelX = width - speedWidth - panelWidth - 32, panelY = speedY;
            Rect(panelX, panelY, panelWidth, panelHeight, new Color(.018f, .055f, .08f, .98f));
            Rect(panelX, panelY, 5, panelHeight, electric);
            T("ERS", panelX + 16, panelY + 9, 78, 32, 29, electric);
            T("已就绪", panelX + 96, panelY + 6, panelWidth - 111, 38, 29, electric, TextAnchor.MiddleRight);
            Rect(panelX + 16, panelY + 51, panelWidth - 32, 43, electric);
            T((player == 0 ? "空格键" : "左 Shift") + "  ·  释放",
                panelX + 21, panelY + 54, panelWidth - 42, 36, 24, new Color(.01f, .04f, .06f),
                TextAnchor.MiddleCenter);
            T("3 秒增强  /  3 秒恢复", panelX + 16, panelY + 100, panelWidth - 32, 25, 18, white, TextAnchor.MiddleCenter);
            Rect(panelX + 7, panelY + panelHeight - 5, panelWidth - 14, 4, electric);
        }

        /// <summary>
        /// Builds a 192-pixel disc texture once and keeps it. Distance is normalised by the radius
        /// 96: above 0.98 is transparent, 0.91–0.98 is the bright rim, 0.86–0.91 a darker ring and
        /// the rest the dark fill. OnDestroy frees it.
        /// </summary>
        Texture2D ERSDisc()
        {
            if (ersDisc != null) return ersDisc;
            ersDisc = new Texture2D(192, 192, TextureFormat.RGBA32, false) {
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color[192 * 192];
            for (int y = 0; y < 192; y++)
                for (int x = 0; x < 192; x++)
                {
                    float distance = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(96, 96)) / 96;
                    pixels[y * 192 + x] = distance > .98f ? Color.clear
                        : distance > .91f ? electric
                        : distance > .86f ? new Color(0.1f, 0.34f, 0.4f)
                        : new Color(.015f, .085f, .11f, .98f);
                }
            ersDisc.SetPixels(pixels);
            ersDisc.Apply();
            return ersDisc;
        }

        /// <summary>
        /// Touch ERS button. A zero-width rect from TouchRect means no button, and nothing is
        /// drawn.
        /// </summary>
        void MobileERS(int player, float width)
        {
            var button = ERSPresentation.TouchRect(game, player, width, H);
            if (button.width <= 0) return;
            GUI.color = Color.white;
            GUI.DrawTexture(button, MetalTexture("joystick-base"), ScaleMode.ScaleToFit, true);
            T("ERS", button.x + 8, button.y + button.height * .21f, button.width - 16,
                38, 31, electric, TextAnchor.MiddleCenter);
            T("点击释放", button.x + 8, button.y + button.height * .54f, button.width - 16,
                32, 20, white, TextAnchor.MiddleCenter);
            Rect(button.x - 20, button.y - 44, button.width + 40, 34, new Color(0.015f, 0.085f, 0.11f, 0.98f));
            T("ERS 能量就绪", button.x - 15, button.y - 42, button.width + 30, 30, 21,
                electric, TextAnchor.MiddleCenter);
        }

        public static string SelectionTeamName(int team)
        {
            return RaceSetup.Teams[team];
        }

        /// <summary>
        /// Loads a preview image from Resources once per id and caches the result, including a null
        /// for a missing image.
        /// </summary>
        Texture2D MenuPreview(string id)
        {
            if (!menuPreviews.TryGetValue(id, out var texture))
            {
                texture = Resources.Load<Texture2D>("MenuPreviews/" + id);
                menuPreviews[id] = texture;
            }
            return texture;
        }

        void PreviewImage(string id, Rect area)
        {
            var texture = MenuPreview(id);
            if (texture != null) { GUI.color = Color.white; GUI.DrawTexture(area, texture, ScaleMode.ScaleToFit, true); }
            else T("预览加载中", area.x, area.y, area.width, area.height, 18, readableMuted, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Draws a bordered card and returns whether it was clicked. The border is orange when
        /// selected, red when locked and grey otherwise. The button is invisible and covers the
        /// whole card; callers draw the image and text over it afterwards.
        /// </summary>
        bool PreviewCard(Rect r, bool selected, bool locked = false)
        {
            Color border = selected ? orange : locked ? new Color(.52f, .14f, .17f) : cardBorder;
            Rect(r.x, r.y, r.width, r.height, border);
            Rect(r.x + 2, r.y + 2, r.width - 4, r.height - 4, locked ? new Color(.16f, .065f, .085f) : cardInk);
            if (selected) Rect(r.x + 2, r.y + 2, r.width - 4, 4, orange);
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        bool UpdateAvailable => game.updates != null && game.updates.HasUpdate;
        /// <summary>
        /// Y position shared by the setup action buttons, moved up when the update banner needs
        /// room.
        /// </summary>
        float StartRow => UpdateAvailable ? SetupActionsRowWithBanner : SetupActionsRowWithoutBanner;

        void UpdateLink()
        {
            if (UpdateAvailable && Button("发现新版 " + game.updates.LatestVersion + "  ·  前往订阅页面更新",
                55, UpdateBannerTop, 1490, UpdateBannerHeight, false, 20))
                game.updates.OpenUpdate();
        }

        /// <summary>
        /// Text giving the AI five-lap targets for the selected track. It is recomputed when the
        /// owner or track changes, or two unscaled seconds after the last read. The personal lap is
        /// the best five-lap total divided by 5, so a 450 s record gives 90 s. Without a record it
        /// is 0 and the default label is used. Each target is the per-difficulty lap times 5.
        /// </summary>
        string PersonalPaceSummary(AccountClient account)
        {
            string owner = account.LoggedIn ? account.User.id : "guest";
            string track = game.setup.trackId;
            if (owner != paceOwner || track != paceTrack || Time.unscaledTime >= nextPaceRead)
            {
                var records = SingleRaceScores.Load(owner, track, 5);
                paceOwner = owner; paceTrack = track;
                nextPaceRead = Time.unscaledTime + 2f;
                float personalLap = records.Length > 0 ? (float)(records[0].seconds / 5d) : 0f;
                paceSummary = (personalLap > 0 ? "个人纪录" : "本站默认") +
                    " · AI 五圈目标   快 " + TimeText(5f * AIConfig.TargetLap(track, 0, personalLap)) +
                    "   中 " + TimeText(5f * AIConfig.TargetLap(track, 1, personalLap)) +
                    "   慢 " + TimeText(5f * AIConfig.TargetLap(track, 2, personalLap));
            }
            return paceSummary;
        }

        /// <summary>
        /// Race setup page. The header line and the top-right buttons depend on the offline mode
        /// flag and the login state. Page 1 hands off to VehicleAndTyrePage. Page 0 shows the mode
        /// buttons, the track grid, laps and the next-step button.
        /// </summary>
        void Settings()
        {
            var accounts=game.accounts;
            T(ControlReview.Enabled?"六赛道 · 离线试玩 · 本机参数配置"
                : accounts.LoggedIn?$"账号 {accounts.User.id}  ·  {(accounts.Member?"会员已开通":"尚未开通会员")}  ·  {(accounts.User.has_team?accounts.User.team:"尚未设置车队")}"
                : "游客体验  ·  单人赛 / 铃鹿 AI 竞技",57,142,1475,36,22,readableMuted);
            if(ControlReview.Enabled){
                if(Button("按键布局",798,63,180,50)) accounts.Page=PortalPage.Controls;
                if(Button("个人成绩",990,63,180,50)) { profileId=""; accounts.OpenProfile(); }
                if(!Application.isMobilePlatform && Button("设计者后台",1182,63,362,50))
                    Application.OpenURL(OfflineCircuitSettings.DesignerUrl);
            }else if(accounts.LoggedIn){
                if(Button("按键布局",988,63,180,50)) accounts.Page=PortalPage.Controls;
                if(Button("个人主页",1180,63,180,50)) { profileId=""; accounts.OpenProfile(); }
                if(Button("退出登录",1372,63,172,50)){ setupPage=0; accounts.Logout(); }
            }else if(Button("账号入口",1340,63,202,50)){ setupPage=0; accounts.Page=PortalPage.Entry; }
            if(setupPage==1){VehicleAndTyrePage(accounts.LoggedIn && !accounts.Member);return;}
            // Despite its name, this is true for logged-in non-members; guests are handled by
            // ModeAccess and GuestTrackLocked.
            bool guestLocked=accounts.LoggedIn && !accounts.Member;
            if(Button("单人赛 · 五圈总成绩",55,192,356,58,game.setup.mode==RaceMode.TimeTrial,23,guestLocked)) ModeAccess(RaceMode.TimeTrial,true);
            if(Button("竞技 · 1 人 + 7 AI",433,192,356,58,game.setup.mode==RaceMode.Competitive,23,guestLocked)) ModeAccess(RaceMode.Competitive,true);
            if(!ControlReview.Enabled && Button("互联网联机 · 2–4 人",811,192,734,58,false,23,!accounts.Member))
            {if(accounts.Member) game.online.Open(); else LockedMode();}
            T("01   选择赛站",55,272,820,34,26,white);
            T("02   赛车与轮胎",1215,272,330,34,21,readableMuted,TextAnchor.MiddleRight);
            if(ControlReview.Enabled)
                T("离线版 · 无需登录",811,192,734,58,22,readableMuted,TextAnchor.MiddleCenter);
            // Track cards in three columns 505 px apart and rows 207 px apart. For example, i = 4
            // sits at x = 560, y = 525.
            for(int i=0;i<TrackCatalog.All.Length;i++) EventCard(i,new Rect(55+i%3*505,318+i/3*207,480,194),accounts);
            T("比赛圈数",55,737,165,43,24,white);
            // Time Trial is fixed at five laps. In other modes the stepper's result is passed to
            // ChooseLaps on every pass, changed or not.
            if(game.setup.mode==RaceMode.TimeTrial) T("5 圈 · 固定",235,737,270,43,24,orange);
            else game.ChooseLaps(LapStepper(game.setup.laps,235,737,270,43));
            T(game.setup.mode==RaceMode.Competitive ? PersonalPaceSummary(accounts)
                : "单人赛按五圈总用时排名 · 包含起步和进站时间",
                555,737,985,43,21,readableMuted);
            T(accounts.Message,55,783,1489,27,18,orange);
            if(Button("下一步：赛车与轮胎  →",455,StartRow,690,58,true,27,guestLocked))
                if(guestLocked) LockedMode(); else setupPage=1;
            UpdateLink();
        }

        /// <summary>
        /// Selecting a track leaves championship mode. It then refreshes the offline circuit
        /// settings, or applies the latest tuning for the new track when a tuning source exists.
        /// </summary>
        void SelectEvent(int i)
        {
            game.SetChampionship(false);
            game.SelectTrack(TrackCatalog.All[i].Id);
            if (ControlReview.Enabled)
                OfflineCircuitSettings.Refresh(game, true);
            else game.tuning?.Latest.ApplyFor(game.setup.trackId);
        }

        /// <summary>
        /// One track card. Logged-in non-members see every track locked, members see none locked,
        /// and guests follow GuestTrackLocked. Clicking a locked card runs LockedMode instead of
        /// selecting it.
        /// </summary>
        void EventCard(int i,Rect r,AccountClient a)
        {
            var track=TrackCatalog.All[i]; bool selected=game.setup.trackId==track.Id;
            bool locked=a.LoggedIn ? !a.Member : GuestTrackLocked(false,game.setup.mode,i);
            if(PreviewCard(r,selected,locked))
                if(locked) LockedMode(); else SelectEvent(i);
            PreviewImage("track-"+track.Id,new Rect(r.x+8,r.y+8,278,178));
            Rect(r.x+295,r.y+12,1,r.height-24,cardBorder);
            T(track.Name,r.x+310,r.y+28,160,37,23,selected?orange:white);
            T(track.Country,r.x+310,r.y+72,158,24,12,readableMuted);
            // Track length is stored in metres and shown in kilometres with three decimals, so
            // 5807 becomes "5.807 km".
            T((track.Length/1000f).ToString("F3")+" km",r.x+310,r.y+102,158,28,18,white);
            T(game.setup.mode == RaceMode.TimeTrial
                ? SingleRaceScores.Label(a.LoggedIn ? a.User.id : "guest", track.Id)
                : game.records != null ? game.records.Label(track.Id) : "最佳圈速 · 暂无记录", r.x+310,r.y+146,160,28,12,readableMuted);
            if(locked) T("需会员",r.x+310,r.y+166,155,20,13,orange);
        }

        /// <summary>
        /// Vehicle and tyre page for player 0. Cars sit in a four-column grid, and a car held by
        /// the other local player is disabled. Tyres are listed on the right with their index and
        /// wear per lap. The start button begins the race unless the account is locked.
        /// </summary>
        void VehicleAndTyrePage(bool accountLocked)
        {
            var a=game.accounts;
            T("02   赛车与轮胎",55,197,700,44,30,white);
            setupPlayer=0;
            T("选择赛车",55,253,820,30,22,readableMuted);
            T("选择轮胎",1083,253,460,30,22,readableMuted);
            for(int i=0;i<8;i++){
                var r=new Rect(55+(i%4)*250,294+(i/4)*186,235,171);
                bool selected=game.setup.teams[setupPlayer]==i;
                bool blocked=game.setup.players==2 && game.setup.teams[1-setupPlayer]==i;
                // The caller's GUI.enabled is saved and restored around each card, so disabling
                // one blocked car does not leak into the next.
                bool enabled=GUI.enabled;GUI.enabled=!blocked;
                if(PreviewCard(r,selected)) game.ChooseTeam(setupPlayer,i);
                GUI.enabled=enabled;
                PreviewImage("car-"+i,new Rect(r.x+3,r.y+7,r.width-6,120));
                Rect(r.x+2,r.y+129,r.width-4,40,new Color(.035f,.055f,.08f));
                Rect(r.x+14,r.y+144,5,15,Art.Hex(RaceSetup.Colours[i]));
                T(SelectionTeamName(i),r.x+28,r.y+132,r.width-42,34,20,selected?orange:white);
                if(blocked) T("另一位玩家已选",r.x+8,r.y+17,r.width-16,28,17,orange,TextAnchor.MiddleCenter);
            }
            for(int i=0;i<3;i++){
                var tyre=(TyreKind)i;var r=new Rect(1083,294+i*123,462,112);
                bool selected=game.setup.tyres[setupPlayer]==tyre;
                if(PreviewCard(r,selected)) game.ChooseTyre(setupPlayer,tyre);
                PreviewImage("tyre-"+i,new Rect(r.x+5,r.y+5,130,101));
                T(TyreConfig.Label(tyre),r.x+144,r.y+12,160,32,25,TyreConfig.Colour(tyre));
                T(TyreConfig.NewIndex[i].ToString("F2")+"×",r.x+300,r.y+12,144,32,25,white,TextAnchor.MiddleRight);
                T(i==0?"更快 · 磨损最快":i==1?"速度与耐久平衡":"耐久 · 磨损最慢",r.x+144,r.y+49,303,26,19,white);
                T("每圈衰减 " + TyreConfig.WearPerLap[i].ToString("F3"),r.x+144,r.y+79,303,23,17,readableMuted);
            }
            Rect(55,673,1490,106,new Color(.055f,.08f,.11f));Rect(55,673,4,106,orange);
            T("驾驶须知",74,682,153,32,24,orange);
            T("轻度 / 中度损伤：指数降低，可进站维修；严重损伤：退赛。",243,683,1260,30,22,white);
            T("软胎速度与耐久各有取舍；雨天抓地力下降。轮胎、天气与 ERS 以当前赛道参数为准。",243,726,1260,29,21,readableMuted);
            T(a.Message,55,UpdateAvailable ? SetupWarningMessageTopWithBanner : SetupWarningMessageTopWithoutBanner,1490,27,18,orange);
            if(Button("←  返回赛站",55,StartRow,328,58,false,24)) setupPage=0;
            // Start stays usable for guests even while the account client is busy; logged-in
            // players wait for the request to finish.
            GUI.enabled=!a.Busy || !a.LoggedIn;
            if(Button(a.Busy?"连接中…":"开始比赛  →",455,StartRow,690,58,true,27,accountLocked))
                if(accountLocked) LockedMode(); else game.BeginRace();
            GUI.enabled=true;
            T(TrackCatalog.Label(game.setup.trackId)+"  ·  "+game.setup.laps+" 圈",1185,StartRow,360,58,22,white,TextAnchor.MiddleRight);
            UpdateLink();
        }

        /// <summary>
        /// Sets which setup page Settings draws: 0 for tracks, 1 for vehicle and tyres.
        /// </summary>
        internal void ReviewSetupPage(int page)
        {
            setupPage = page;
        }

        /// <summary>
        /// Same load-once cache as MenuPreview, for the touch control artwork.
        /// </summary>
        Texture2D MetalTexture(string name)
        {
            if (!metalControls.TryGetValue(name, out var texture))
            {
                texture = Resources.Load<Texture2D>("MobileControls/" + name);
                metalControls[name] = texture;
            }
            return texture;
        }

        void Metal(string name, Rect r)
        {
            var texture = MetalTexture(name);
            if (texture != null) GUI.DrawTexture(r, texture, ScaleMode.StretchToFill, true);
        }

        /// <summary>
        /// RotateAroundPivot puts its rotation in front of the current GUI matrix. Multiplying by
        /// the saved matrix's inverse isolates that rotation, and original * rotation applies it
        /// after the UI scale instead. Callers restore the matrix themselves.
        /// </summary>
        static void RotateControl(float degrees, Vector2 pivot)
        {
            var original = GUI.matrix;
            GUIUtility.RotateAroundPivot(degrees, pivot);
            var rotation = GUI.matrix * original.inverse;
            GUI.matrix = original * rotation;
        }

        /// <summary>
        /// Draws one touch control, using the player's live input for knob and cap positions.
        /// Action 0 is the steering stick or left button, 1 the right button, 2 the brake and 3 the
        /// throttle. GUI.color is tinted while the control is being edited and reset before labels.
        /// </summary>
        void DrawMobileControl(int action, Rect r, bool editing = false, int player = 0)
        {
            var drive = MobileDrive.Current(player);
            GUI.color = editing ? new Color(1, .92f, .78f) : Color.white;
            if (action == 0 && MobileDrive.Steering != SteeringControl.Buttons)
            {
                Metal("square-stick-base", r);
                float knobWidth = r.width * .26f;
                // Knob x is the centre plus steering times the stick's travel; the knob is 26% of
                // the rect width.
                Metal("square-stick-cap", new Rect(r.center.x + drive.steering * MobileDrive.JoystickTravel(r)
                    - knobWidth / 2f, r.center.y - knobWidth / 2f, knobWidth, knobWidth));
                GUI.color = Color.white;
                T("方形摇杆 · 仅左右滑动", r.x - 25, r.y - 36, r.width + 50, 32, 19, white, TextAnchor.MiddleCenter);
                return;
            }
            if (action == 3 && MobileDrive.Throttle == ThrottleControl.Adjustable)
            {
                Metal("slider-rail", r);
                // The cap slides from r.x at zero throttle to r.x + width - 64 at full. For
                // example, width 300 at half throttle puts it 118 px in.
                Metal("control-cap", new Rect(r.x + (r.width - 64) * drive.throttle, r.center.y - 32, 64, 64));
                GUI.color = Color.white;
                T("油门 " + Mathf.RoundToInt(drive.throttle * 100) + "%   向右加深 →",
                    r.x - 5, r.y - 33, r.width + 10, 32, 19, white, TextAnchor.MiddleCenter);
                return;
            }
            if (action == 3 && MobileDrive.Throttle == ThrottleControl.Combined)
            {
                // The rail artwork is drawn rotated 90° around the centre with width and height
                // swapped, so it fills the vertical slider. The matrix is restored before the cap
                // is drawn.
                var original=GUI.matrix;RotateControl(90,r.center);
                Metal("slider-rail",new Rect(r.center.x-r.height*0.5f,r.center.y-r.width*0.5f,r.height,r.width));
                GUI.matrix=original;
                float offset=drive.throttle-drive.brake;
                // Throttle minus brake moves the cap up or down from the centre by up to half the
                // free travel. For example, height 364 at full throttle moves it 150 px up; brake
                // 0.5 moves it 75 px down.
                float capY=r.center.y-offset*(r.height-64)*0.5f;
                Rect(r.x+5,r.center.y-1,14,2,white);Rect(r.xMax-19,r.center.y-1,14,2,white);
                Metal("control-cap",new Rect(r.center.x-32,capY-32,64,64));
                GUI.color=Color.white;
                T("↑ 油门",r.x-28,r.y-32,r.width+56,28,19,white,TextAnchor.MiddleCenter);T("↓ 刹车",r.x-28,r.yMax+1,r.width+56,28,19,white,TextAnchor.MiddleCenter);
                var offsetLabel=offset==0?"中位 · 松手回中":offset>0
                    ? "油门 "+Mathf.RoundToInt(offset*100)+"%"
                    : "刹车 "+Mathf.RoundToInt(-offset*100)+"%";
                T(offsetLabel,r.x-208,r.yMax-25,200,34,18,white,TextAnchor.MiddleRight);
                return;
            }
            if (action == 1)
            {
                var original = GUI.matrix;
                // A mirrored left-arrow image is used for the right button; as in RotateControl the
                // mirror goes after the existing scale, and the matrix is restored right after.
                GUIUtility.ScaleAroundPivot(new Vector2(-1, 1), r.center);
                GUI.matrix = original * (GUI.matrix * original.inverse);
                Metal("direction-left", r);
                GUI.matrix = original;
            }
            else Metal(action == 2 ? "brake-pedal" : action == 0 ? "direction-left" : "gas-pedal", r);
            GUI.color = Color.white;
            // Only the two pedals carry a caption above them.
            if (action >= 2)
                T(action == 2 ? "刹车 / 倒车" : "油门", r.x - 15, r.y - 27, r.width + 30, 26, 18, white, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Empties the artwork cache; textures are fetched again the next time they are drawn.
        /// </summary>
        void DestroyMobileTextures()
        {
            metalControls.Clear();
        }

        /// <summary>
        /// Draws the visible touch controls and the ERS button for one player when touch driving is
        /// on. Only player 0 gets the pause button, which is labelled as the room menu while an
        /// online session is active.
        /// </summary>
        void MobileControls(int player, float width)
        {
            if (!MobileDrive.Enabled) return;
            for (int action = 0; action < 4; action++)
                if (MobileDrive.Visible(action))
                    DrawMobileControl(action, MobileDrive.ControlRect(action, width, H), false, player);
            MobileERS(player, width);
            if (player == 0 && Button(
                game.online != null && game.online.Active ? "房间菜单" : "暂停", 17, 278, 185, 45, false, 20))
                game.Pause();
        }

        public void SetOnlineField(string key, string value)
        {
            // Unknown keys are ignored, so SetPortalField can pass any leftover key here.
            if (key == "netfriend") netFriend = value;
            else if (key == "netdirect") netDirect = value;
            else if (key == "netroom") netRoomText = value;
        }

        public void ClearOnlineFields()
        {
            netFriend = netDirect = netRoomText = netPeer = shownRoom = "";
        }

        public void ClearRoomField()
        {
            netRoomText = shownRoom = "";
        }

        /// <summary>
        /// Clears the direct-message draft only when it belongs to the given peer.
        /// </summary>
        public void ClearDirectField(string id)
        {
            if (netPeer == id) netDirect = "";
        }

        /// <summary>
        /// Scrollable message list. The content height is computed first from each line's wrapped
        /// height, with at least 30 px per row plus an 8 px gap. It is never less than the box, so
        /// short lists do not scroll. Example: three one-line messages need 10 + 3 × 38 = 124,
        /// which stays at h = 194. Callers set scroll.y to 100000 to land at the end of the
        /// content.
        /// </summary>
        void ChatBox(List<string> lines, float x, float y, float w, float h, ref Vector2 scroll)
        {
            Rect(x, y, w, h, new Color(.035f, .05f, .065f));
            var style = new GUIStyle(text) { wordWrap = true, fontSize = 19, alignment = TextAnchor.UpperLeft };
            style.normal.textColor = white;
            float height = 10;
            foreach (var line in lines) height += Mathf.Max(30, style.CalcHeight(new GUIContent(line), w - 38)) + 8;
            scroll = GUI.BeginScrollView(new Rect(x, y, w, h), scroll, new Rect(0, 0, w - 20, Mathf.Max(h, height)));
            float cy = 8;
            foreach (var line in lines)
            {
                float rowHeight = Mathf.Max(30, style.CalcHeight(new GUIContent(line), w - 38));
                GUI.Label(new Rect(10, cy, w - 38, rowHeight), line, style);
                cy += rowHeight + 8;
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Online hub. Guests are sent to login. When disconnected, only a reconnect button is
        /// shown. Otherwise the left column holds friends, requests and direct chat, and the right
        /// column holds the on-screen keyboard or the lobby.
        /// </summary>
        void OnlinePortal()
        {
            var online = game.online;
            if (!game.accounts.LoggedIn)
            {
                game.accounts.Page = PortalPage.Login;
                game.accounts.Message = "登录后可添加好友并联机";
                return;
            }
            T("互联网联机 · 我的玩家 ID：" + game.accounts.User.id, 55, 132, 1110, 44, 27, white);
            if (Button("返回单机设置", 1264, 63, 278, 50)) game.accounts.Page = PortalPage.Settings;
            if (!online.Connected)
            {
                T(online.Message, 55, 225, 1450, 66, 29, orange);
                if (Button("重新连接", 55, 320, 450, 58, true, 22)) online.Connect();
                return;
            }
            Rect(55, 194, 480, 684, new Color(.065f, .09f, .12f));
            Rect(560, 194, 984, 684, new Color(.065f, .09f, .12f));
            netFriend = OnlineField("netfriend", "好友账号或玩家 ID", netFriend, 69, 210, 319, 43, 24);
            if (Button("申请好友", 399, 210, 122, 43, false, 20)) { online.Command("request_friend", netFriend.Trim(), ""); netFriend = ""; }
            if (Button("好友 " + online.Friends.Length, 69, 266, 218, 40, !requestTab, 21)) { requestTab = false; friendPage = 0; }
            if (Button("申请 " + online.Incoming.Length, 301, 266, 220, 40, requestTab, 21)) { requestTab = true; friendPage = 0; }
            var people = requestTab ? online.Incoming : online.Friends;
            // Four people per page. With nine entries the last page is (9 - 1) / 4 = 2, and an
            // empty list stays on page 0. The next-page button increments freely and this clamp
            // corrects it on the following frame.
            friendPage = Mathf.Clamp(friendPage, 0, Mathf.Max(0, (people.Length - 1) / 4));
            for (int row = 0; row < 4; row++)
            {
                int i = friendPage * 4 + row; if (i >= people.Length) break;
                var person = people[i]; float y = 322 + row * 43;
                T(person.id + (requestTab ? "" : person.online ? " · 在线" : " · 离线"), 70, y, 220, 38, 19, person.online ? white : muted);
                if (requestTab)
                {
                    if (Button("同意", 294, y, 108, 35, true, 18)) online.Command("accept_friend", person.id, "");
                    if (Button("拒绝", 412, y, 108, 35, false, 18)) online.Command("reject_friend", person.id, "");
                }
                else
                {
                    GUI.enabled = person.online;
                    // Opening a chat selects the peer, clears the draft, points the keyboard at
                    // the direct field and scrolls to the newest message.
                    if (Button("聊天", 294, y, 108, 35, false, 18)) { netPeer = person.id; netDirect = ""; netActive = "netdirect"; directScroll = new Vector2(0, 100000); }
                    // An invite needs the friend to be online and either no room, or a room still
                    // in the lobby with fewer than four members.
                    GUI.enabled = person.online && (online.Room == null || (online.Room.state == "lobby" && online.Room.members.Length < 4));
                    if (Button("邀请", 412, y, 108, 35, false, 18)) online.Command("invite", person.id, "");
                    GUI.enabled = true;
                }
            }
            if (people.Length == 0) T(requestTab ? "暂无待处理申请" : "先输入朋友的账号 ID 发送申请", 72, 332, 444, 42, 20, muted);
            if (Button("上一页", 70, 505, 112, 31, false, 17)) friendPage = Mathf.Max(0, friendPage - 1);
            if (Button("下一页", 197, 505, 112, 31, false, 17)) friendPage++;
            T("待对方同意：" + online.Outgoing.Length, 320, 505, 200, 31, 17, muted);
            T(string.IsNullOrEmpty(netPeer) ? "好友聊天 · 选择在线好友" : "与 " + netPeer + " 聊天",
                69, 550, 439, 35, 22, white);
            // A peer with no chat history, including the empty peer before any selection, shows an
            // empty list.
            if (!online.DirectChats.TryGetValue(netPeer, out var direct)) direct = new List<string>();
            ChatBox(direct, 69, 591, 452, 194, ref directScroll);
            netDirect = OnlineField("netdirect", "好友聊天消息", netDirect, 69, 797, 318, 43, 240);
            GUI.enabled = !string.IsNullOrEmpty(netPeer) && !string.IsNullOrWhiteSpace(netDirect);
            if (Button("发送", 399, 797, 122, 43, true, 21))
            { online.Command("dm", netPeer, netDirect); netDirect = ""; directScroll.y = 100000; }
            GUI.enabled = true;
            T("仅本次会话显示，双方离线后清空", 69, 846, 452, 25, 16, muted);
            // With no room the keyboard fills the right column. In a room, the lobby is shown
            // unless the keyboard was opened from it, in which case a back button returns.
            if (online.Room == null) OnlineKeyboard();
            else if (netKeyboard) { OnlineKeyboard(); if (Button("返回大厅", 1270, 210, 230, 42, false, 22)) netKeyboard = false; }
            else OnlineLobby();
            T(online.Message, 55, 882, 1488, 18, 16, orange);
        }

        /// <summary>
        /// Wraps Field for the online form. A press inside the rect makes this field the keyboard
        /// target. While a native input request is pending, focus and IME composition are forced
        /// onto the active field, with the caret converted to screen pixels via scale. The request
        /// clears after Repaint so one full event cycle sees it.
        /// </summary>
        string OnlineField(string key, string label, string value, float x, float y,
            float w, float h, int max)
        {
            if (Event.current.type == EventType.MouseDown &&
                new Rect(x, y, w, h).Contains(Event.current.mousePosition)) netActive = key;
            var result = Field(key, label, value, x, y, w, h, max);
            if (nativeChatFocus && key == netActive)
            {
                GUI.FocusControl(key);
                Input.imeCompositionMode = IMECompositionMode.On;
                Input.compositionCursorPos = new Vector2((x + 20) * scale, (y + h) * scale);
                if (Event.current.type == EventType.Repaint) nativeChatFocus = false;
            }
            return result;
        }

        /// <summary>
        /// Text of the active online field; any key other than friend or room maps to the direct
        /// chat draft.
        /// </summary>
        string NetValue => netActive == "netfriend" ? netFriend
            : netActive == "netroom" ? netRoomText : netDirect;
        /// <summary>
        /// Friend IDs are limited to 24 characters and filtered to account characters; chat drafts
        /// allow 240 characters of anything.
        /// </summary>
        void NetKey(string value) => SetOnlineField(netActive, AuthAppend(NetValue, value,
            netActive == "netfriend" ? 24 : 240, netActive == "netfriend"));

        /// <summary>
        /// On-screen keyboard that edits the active online field. The field tabs switch the target.
        /// Letter rows, symbols and the edit keys feed NetKey, AuthDelete or a clear. Below it,
        /// either pending invites or the lobby message box is shown.
        /// </summary>
        void OnlineKeyboard()
        {
            var online = game.online;
            T("输入键盘", 584, 210, 640, 42, 29, white);
            if (Button("好友 ID", 584, 265, 220, 42, netActive == "netfriend", 22)) netActive = "netfriend";
            if (Button("好友聊天", 821, 265, 220, 42, netActive == "netdirect", 22)) netActive = "netdirect";
            if (online.Room != null && Button("大厅聊天", 1058, 265, 220, 42, netActive == "netroom", 22)) netActive = "netroom";
            T(NetValue.Length == 0 ? "点击下方按键输入，也可使用电脑键盘" : NetValue,
                584, 315, 915, 44, 23, white);
            var rows = new[] { "1234567890", "qwertyuiop", "asdfghjkl", "zxcvbnm" };
            for (int r = 0; r < rows.Length; r++)
            {
                // Shorter rows are indented 44 px per missing key: "asdfghjkl" starts at 628 and
                // "zxcvbnm" at 716.
                float left = 584 + (10 - rows[r].Length) * 44;
                for (int i = 0; i < rows[r].Length; i++)
                {
                    string key = rows[r][i].ToString(); if (netUpper) key = key.ToUpperInvariant();
                    if (Button(key, left + i * 92, 370 + r * 55, 83, 46, false, 23)) NetKey(key);
                }
            }
            var symbols = new[] { "_", "-", ".", "@", "!", "?" };
            for (int i = 0; i < symbols.Length; i++) if (Button(symbols[i], 584 + i * 92, 595, 83, 42, false, 22)) NetKey(symbols[i]);
            if (Button(netUpper ? "小写" : "大写", 1146, 595, 164, 42, false, 21)) netUpper = !netUpper;
            if (Button("删除", 1325, 595, 177, 42, false, 21)) SetOnlineField(netActive, AuthDelete(NetValue));
            if (Button("空格", 584, 647, 272, 42, false, 21)) NetKey(" ");
            if (Button("清空", 871, 647, 160, 42, false, 21)) SetOnlineField(netActive, "");
            if (Button("系统键盘 / 中文输入", 1046, 647, 456, 42, false, 21)) OpenChatInput();

            if (online.Room == null)
            {
                T("在线好友点击邀请，即可进入赛前大厅", 584, 700, 921, 34, 22, muted);
                // Shows at most the two newest invites, reading the list from its end.
                for (int count = Math.Min(2, online.Invites.Count), shown = 0; shown < count; shown++)
                {
                    var invite = online.Invites[online.Invites.Count - 1 - shown];
                    float y = 747 + shown * 56;
                    T(invite.id + " 邀请你比赛", 584, y, 605, 43, 22, white);
                    // Accepting sends the invite token, removes it from the list and returns at
                    // once, since the list has just changed under the loop.
                    if (Button("接受邀请", 1215, y, 290, 43, true, 22))
                    { online.Send(new OnlinePacket { type = "accept_invite", inviteToken = invite.inviteToken }); online.Invites.Remove(invite); return; }
                }
            }
            else
            {
                T("大厅消息", 584, 718, 800, 33, 21, white);
                netRoomText = OnlineField("netroom", "大厅聊天消息", netRoomText, 584, 767, 710, 43, 240);
                // The send button stays clickable, but a blank message is dropped because of the
                // check after the click.
                if (Button("发送", 1310, 767, 194, 43, true, 22) && !string.IsNullOrWhiteSpace(netRoomText))
                { online.Command("room_chat", "", netRoomText); netRoomText = ""; }
            }
        }

        /// <summary>
        /// Native text entry cannot target the friend ID field, so that case switches to direct
        /// chat first. The string returned by NativeChatInput.Open is shown as the online status
        /// message.
        /// </summary>
        void OpenChatInput()
        {
            if (netActive == "netfriend") netActive = "netdirect";
            nativeChatFocus = true;
            GUI.FocusControl(netActive);
            game.online.Message = NativeChatInput.Open();
        }

        /// <summary>
        /// A settings packet is sent only when the stepper actually changes the count.
        /// </summary>
        void RoomLapStepper(float x, float y, float w, float h)
        {
            int next = LapStepper(netLaps, x, y, w, h);
            if (next == netLaps) return;
            netLaps = next;
            game.online.Send(new OnlinePacket { type = "settings", choice = "laps", laps = next });
        }

        /// <summary>
        /// A choice is open in the lobby once at least two members are present, and either there is
        /// no deadline or the server clock is still before it.
        /// </summary>
        bool ChoiceOpen(string owner, double deadline)
        {
            var online = game.online;
            return online.Room.state == "lobby" && online.Room.members.Length >= 2
                && (deadline == 0 || online.ServerNow < deadline);
        }

        /// <summary>
        /// A deadline of 0 means both may choose. Otherwise the remaining time is rounded up, so
        /// 4.2 s shows 5, and "locked" shows once it passes, each followed by the owner who chose
        /// first.
        /// </summary>
        string ChoiceLabel(string owner, double deadline)
        {
            if (deadline == 0) return "双方均可选择";
            return (game.online.ServerNow < deadline
                ? "剩余 " + Math.Ceiling(deadline - game.online.ServerNow) + " 秒" : "已锁定")
                + " · " + owner + " 先选";
        }

        /// <summary>
        /// Pre-race lobby. Track and lap choices are sent as settings packets and take effect only
        /// when the room updates. Each member picks a starting tyre until their deadline. The host
        /// can start once every deadline has passed. Joining a different room resets the chat
        /// scroll and draft.
        /// </summary>
        void OnlineLobby()
        {
            var online = game.online;
            var room = online.Room;
            if (shownRoom != room.code)
            {
                shownRoom = room.code;
                roomScroll = Vector2.zero;
                netRoomText = "";
            }
            netLaps = room.laps;
            T("赛前大厅", 584, 208, 689, 42, 27, white);
            if (Button("离开大厅", 1281, 208, 226, 42, false, 21)) online.Leave();
            GUI.enabled = ChoiceOpen(room.track_owner, room.track_deadline);
            for (int t = 0; t < TrackCatalog.All.Length; t++)
            {
                var track = TrackCatalog.All[t];
                if (Button(track.Name, 584 + t * 154, 266, 144, 42, room.track == track.Id, 18))
                    online.Send(new OnlinePacket { type = "settings", choice = "track", track = track.Id });
            }
            GUI.enabled = true;
            T(ChoiceLabel(room.track_owner, room.track_deadline),
                584, 310, 919, 29, 18, muted);
            T("比赛圈数", 584, 350, 150, 42, 23, white);
            GUI.enabled = ChoiceOpen(room.laps_owner, room.laps_deadline);
            int lapChoice = LapStepper(netLaps, 745, 350, 260, 42);
            if (lapChoice != netLaps) online.Send(new OnlinePacket { type = "settings", choice = "laps", laps = lapChoice });
            GUI.enabled = true;
            T(ChoiceLabel(room.laps_owner, room.laps_deadline), 1025, 350, 477, 42, 18, muted);
            for (int i = 0; i < room.members.Length; i++)
            {
                var member = room.members[i];
                // Members are listed in two columns 462 px apart, so member 3 sits in the right
                // column of the second row.
                T(member.id + (member.id == room.host ? " [房主]" : "") + " · "
                    + TyreConfig.Label((TyreKind)member.tyre)
                    + (member.tyre_chosen ? "" : "（默认）"), 584 + i % 2 * 462, 405 + i / 2 * 33, 457, 30, 20, white);
            }
            var mine = Array.Find(room.members, m => m.id == online.MyId);
            // Seconds left for my own tyre choice, never below 0; not being found in the room
            // counts as 0.
            double myTyreSecondsLeft = mine == null ? 0 : Math.Max(0, mine.tyre_deadline - online.ServerNow);
            T("我的开局轮胎", 584, 491, 168, 40, 22, muted);
            for (int t = 0; t < 3; t++)
            {
                GUI.enabled = room.state == "lobby" && mine != null && myTyreSecondsLeft > 0;
                if (Button(TyreConfig.Label((TyreKind)t), 754 + t * 145, 491, 132, 40, mine != null && mine.tyre == t, 21))
                    online.Send(new OnlinePacket { type = "tyre", tyre = t });
            }
            GUI.enabled = true;
            // Any future track, lap or tyre deadline means a choice is still pending, which blocks
            // the start button.
            bool unchosen = room.track_deadline > online.ServerNow || room.laps_deadline > online.ServerNow
                || Array.Exists(room.members, m => m.tyre_deadline > online.ServerNow);
            GUI.enabled = online.IsHost && room.state=="lobby" && room.members.Length >= 2 && !unchosen;
            if (Button(online.IsHost ? unchosen ? "等待选择结束" : "开始比赛" : "等待房主开始", 1213, 491, 294, 40, true, 23))
                online.Command("start", "", "");
            GUI.enabled = true;
            // The default tyre hint comes from the room's tuning, falling back to index 1 when no
            // tuning is attached.
            T(room.members.Length < 2 ? "等待好友进入后开始选择"
                : myTyreSecondsLeft > 0 ? "选胎剩余 " + Math.Ceiling(myTyreSecondsLeft) + " 秒 · 不选择默认" + TyreConfig.Label((TyreKind)(room.tuning?.lobbyDefaultTyre ?? 1))
                : "轮胎已锁定 · 赛道和圈数分别以先选者为准",
                584, 535, 923, 27, 19, muted);
            T("大厅聊天", 584, 565, 690, 29, 21, white);
            if (Button("打开键盘", 1300, 562, 207, 34, false, 19)) { netActive = "netroom"; netKeyboard = true; }
            ChatBox(online.RoomChat, 584, 603, 923, 184, ref roomScroll);
            netRoomText = OnlineField("netroom", "大厅聊天消息", netRoomText, 584, 799, 733, 43, 240);
            GUI.enabled = !string.IsNullOrWhiteSpace(netRoomText);
            if (Button("发送", 1333, 799, 174, 43, true, 22))
            {
                online.Command("room_chat", "", netRoomText); netRoomText = "";
                roomScroll.y = 100000;
            }
            GUI.enabled = true;
            T("全员加载完成后统一发车", 584, 849, 924, 26, 17, muted);
        }

        void OnlineRaceMenu()
        {
            Rect(0, 0, W, H, new Color(0, 0, 0, .64f));
            float x = W / 2 - 300f;
            Rect(x, H / 2 - 130, 600, 260, ink);
            T("联机比赛继续运行", x + 20, H / 2 - 111, 560, 48, 32, white, TextAnchor.MiddleCenter);
            if (Button("继续驾驶 ESC", x + 30, H / 2 - 34, 540, 56, true, 22)) game.online.Overlay = false;
            if (Button("离开房间 / 本场退赛", x + 30, H / 2 + 48, 540, 56, false, 22)) game.online.Leave();
        }

        /// <summary>
        /// Camera viewport, in normalised bottom-left coordinates, matching the spectator panel
        /// that spans x 38–1022 and y 178–678 of the centred canvas. At 1600×900 and scale 1 this
        /// gives x = 38/1600, y = 1 - 678/900 ≈ 0.247, width 0.615 and height 0.556.
        /// </summary>
        public static Rect SpectatorViewport
        {
            get
            {
                float width = Screen.width / UIScale;
                float height = Screen.height / UIScale;
                return new Rect(((width - 1600f) / 2f + 38f) / width,
                    1f - 678f / height,
                    984f / width,
                    500f / height);
            }
        }

        /// <summary>
        /// Spectator and results screen for an online room. Four ink rectangles mask everything
        /// except the live camera hole described by SpectatorViewport. The surrounding panels list
        /// the ranking, the rematch controls and room chat.
        /// </summary>
        void OnlineSpectatorLobby()
        {
            var online = game.online;
            var room = online.Room;
            float portalX = (W - 1600) / 2;
            const float topBar = 177, sideStart = 678;
            const float upperPanelLeft = 38, rightPanelLeft = 1038;
            // The masks cover the top band, the bottom band, the left strip up to x + 38 and the
            // right strip from x + 1022, leaving a 984×501 opening.
            Rect(0, 0, W, topBar, ink);
            Rect(0, sideStart, W, H - sideStart, ink);
            Rect(0, topBar, portalX + upperPanelLeft, sideStart - topBar, ink);
            Rect(portalX + 1022, topBar, W - portalX - 1022, sideStart - topBar, ink);
            portalOffset = portalX;
            GUI.BeginGroup(new Rect(portalX, 0, 1600, H));
            T("房间 " + room.code + " · " + (online.Completed ? "最终结算" : "比赛实况 / 观赛大厅"),
                upperPanelLeft, 25, 1160, 53, 36, white);
            if (Button("退出房间", 1325, 29, 235, 49, false, 23)) online.Leave();
            var result = online.MyResult;
            // With no result the player is spectating; otherwise it shows either the finishing
            // rank and time or the rank at retirement.
            string mine = result == null ? "观赛中"
                : result.finished ? "你已完赛 · 第 " + result.rank + " 名 · " + TimeText(result.finish)
                : "你已退赛 · 当前第 " + result.rank + " 名";
            T(mine, upperPanelLeft + 2, 88, 1170, 36, 25, orange);
            T("房主 " + room.host + " · " + TrackCatalog.Label(room.track)
                + " · 本场 " + game.raceLaps + " 圈", upperPanelLeft + 2, 135, 1170, 31, 20, muted);
            var watched = online.WatchedCar;
            Rect(48, 190, 570, 39, new Color(.015f, .025f, .04f, .85f));
            T("实时观赛 · " + (watched == null ? "等待画面" : watched.team),
                60, 192, 550, 35, 23, white);
            if (Button("切换观赛车辆", 763, 190, 242, 39, false, 20)) online.CycleSpectator();
            T(online.Completed ? "最终排名" : "实时名次 / 剩余选手圈数",
                rightPanelLeft + 23, 177, 494, 43, 27, white);
            var cars = game.Ranked();
            for (int i = 0; i < cars.Count; i++)
            {
                var car = cars[i]; float y = 236 + i * 62;
                T((i + 1) + "  " + car.team, rightPanelLeft + 23, y, 494, 29, 22,
                    car.networkId == online.MyId ? orange : white);
                // Each car shows its finish time, its retirement order, or its completed laps out
                // of the race length.
                T(car.progress.finished ? "完赛 " + TimeText(car.finishSeconds)
                    : car.retired ? "退赛 · 第 " + car.networkRetireOrder + " 位退赛"
                    : "比赛中 · " + car.progress.laps + " / " + game.raceLaps + " 圈",
                    rightPanelLeft + 54, y + 28, 460, 25, 18, muted);
            }
            if (!online.Completed)
            {
                T("其余选手仍在比赛；全部完赛或退赛后可再来一局",
                    rightPanelLeft + 23, 508, 494, 75, 22, muted);
            }
            else
            {
                // Non-hosts always mirror the room's lap count. The host resyncs only when a new
                // race id appears, so edits made on the results screen are not overwritten while
                // waiting.
                if (resultRace != room.race || !online.IsHost) {
                    resultRace = room.race; netLaps = room.laps;
                }
                T("下一局圈数", rightPanelLeft + 23, 509, 171, 37, 22, white);
                // Only the host in the results state can change the next race's laps.
                if (online.IsHost && room.state == "results")
                {
                    RoomLapStepper(rightPanelLeft + 198, 509, 319, 39);
                    T("1–50圈 · 自动同步", rightPanelLeft + 198, 548, 319, 22, 16, muted);
                }
                else
                {
                    T(room.laps + "圈 · "
                        + (room.state == "joining" ? "已锁定" : "等待房主设置"),
                        rightPanelLeft + 198, 509, 319, 39, 21, muted);
                }
                // During the joining window a countdown and the list of joined players are shown.
                if (room.state == "joining")
                {
                    T("加入下一局倒计时 " + Math.Max(0, Math.Ceiling(room.join_deadline - online.ServerNow))
                        + " 秒", rightPanelLeft + 23, 565, 494, 44, 27, orange);
                    T("已加入：" + string.Join("、", room.joined),
                        rightPanelLeft + 23, 713, 494, 61, 21, white);
                    T("未加入者将返回联机主界面",
                        rightPanelLeft + 23, 779, 494, 34, 19, muted);
                }
                else
                    T("首位点击后，全房间有8秒决定是否加入",
                        rightPanelLeft + 23, 565, 494, 54, 22, muted);
                GUI.enabled = !online.JoinedNext;
                if (Button(online.JoinedNext ? "已加入下一局" : "再比一局",
                    rightPanelLeft + 23, 636, 494, 58, true, 29))
                    online.Command("rematch", "", "");
                GUI.enabled = true;
            }
            T("房间聊天 · 仅当前会话显示", upperPanelLeft + 2, 691,
                981, 30, 22, white);
            ChatBox(online.RoomChat, upperPanelLeft + 2, 730, 981,
                76, ref roomScroll);
            // Uses the plain Field rather than OnlineField, so typing here does not change the
            // keyboard target.
            netRoomText = Field("netroom", "房间聊天消息", netRoomText, upperPanelLeft + 2,
                820, 783, 44, 240);
            GUI.enabled = !string.IsNullOrWhiteSpace(netRoomText);
            if (Button("发送", 839, 820, 182, 44, true, 22))
            { online.Command("room_chat", "", netRoomText); netRoomText = ""; roomScroll.y = 100000; }
            GUI.enabled = true;
            T(online.Message, upperPanelLeft + 2, 870, 1520, 27, 18, orange);
            GUI.EndGroup();
        }
        /// <summary>
        /// Uniform scale fitting a 1600×900 canvas into the drive area. For example, 2400×1080
        /// gives min(1.5, 1.2) = 1.2, so the canvas becomes 2000×900.
        /// </summary>
        public static float UIScale => Mathf.Min(MobileDrive.Area.width / 1600, MobileDrive.Area.height / 900);

        /// <summary>
        /// Turning off GUILayout skips the layout pass, since every control here is placed with
        /// explicit rects.
        /// </summary>
        void Awake()
        {
            useGUILayout = false;
        }

        /// <summary>
        /// Advances the displayed speed index for each racing human. A new tyre installation snaps
        /// the value; otherwise it eases toward the car's index using unscaled time, so it keeps
        /// moving while the game is paused.
        /// </summary>
        void Update()
        {
            PollMobileKeyboard();
            if (game == null) return;
            for (int p = 0; p < game.racePlayers && p < game.cars.Count; p++)
            {
                var tyres = game.cars[p].tyres;
                if (shownSet[p] != tyres.Installation)
                {
                    shownSet[p] = tyres.Installation;
                    shownIndex[p] = game.cars[p].DisplayIndex;
                }
                else
                {
                    // This filter only animates the displayed speed index.
                    shownIndex[p] = Mathf.Lerp(shownIndex[p], game.cars[p].DisplayIndex,
                        PresentationMath.Blend(Time.unscaledDeltaTime, TyreConfig.DisplayResponse));
                }
            }
        }

        /// <summary>
        /// Builds the shared styles and the lock icon once; the null check on text makes later
        /// calls return at once. OnGUI calls it before anything that uses the styles.
        /// </summary>
        void Init()
        {
            if (text != null) return;
            text = new GUIStyle(GUI.skin.label) { font = game.uiFont, richText = false, alignment = TextAnchor.MiddleLeft };
            button = new GUIStyle(GUI.skin.button) { font = game.uiFont, fontSize = 22, richText = false, alignment = TextAnchor.MiddleCenter };
            field = new GUIStyle(GUI.skin.textField)
            {
                font = game.uiFont,
                fontSize = 25,
                padding = new RectOffset(12, 12, 5, 5)
            };
            lockIcon = new Texture2D(24, 28, TextureFormat.RGBA32, false);
            lockIcon.filterMode = FilterMode.Bilinear;
            var pixels = new Color[24 * 28];
            for (int y = 0; y < 28; y++)
            {
                for (int x = 0; x < 24; x++)
                {
                    // SetPixels fills from the bottom row up, so rows 1–15 form the lock body. The
                    // ring of radius 6–9 around (11.5, 15), kept to rows 14–27, forms the shackle
                    // above it.
                    bool body = x >= 2 && x <= 21 && y >= 1 && y <= 15;
                    float dx = x - 11.5f, dy = y - 15; float r = Mathf.Sqrt(dx * dx + dy * dy);
                    bool arc = y >= 14 && y <= 27 && r >= 6 && r <= 9;
                    pixels[y * 24 + x] = body || arc ? Color.white : Color.clear;
                }
            }
            lockIcon.SetPixels(pixels);
            lockIcon.Apply();
        }

        /// <summary>
        /// Fills a rect by tinting the built-in white texture, then resets GUI.color so later draws
        /// are untinted.
        /// </summary>
        void Rect(float x, float y, float w, float h, Color color)
        {
            GUI.color = color; GUI.DrawTexture(new Rect(x, y, w, h), Texture2D.whiteTexture); GUI.color = Color.white;
        }

        /// <summary>
        /// Draws a label that shrinks to fit its width. For example, 400 px of text at size 24 in a
        /// 300 px box gives floor(24 × 300 / 400) = 18, with 12 as the floor. The shared style is
        /// rewritten on every call, so no setting carries over between labels.
        /// </summary>
        void T(string value, float x, float y, float w, float h, int size, Color color, TextAnchor anchor = TextAnchor.MiddleLeft)
        {
            // Text is only measured and drawn during Repaint.
            if (Event.current.type != EventType.Repaint) return;
            labelContent.text = value; text.fontSize = size; text.normal.textColor = color; text.alignment = anchor;
            float textWidth = text.CalcSize(labelContent).x;
            if (textWidth > w) text.fontSize = Mathf.Max(12, Mathf.FloorToInt(size * w / textWidth));
            GUI.Label(new Rect(x, y, w, h), labelContent, text);
        }

        /// <summary>
        /// Draws the fill behind a GUI button and returns its click. Locked buttons get red fill
        /// with the lock icon on the left, primary buttons orange with black text, and others grey.
        /// Locking does not disable the button; callers handle the click themselves.
        /// </summary>
        bool Button(string value, float x, float y, float w, float h, bool primary = false, int size = 22, bool locked = false)
        {
            Color fill = locked ? lockedRed : primary ? orange : new Color(.18f, .23f, .27f, .96f);
            Rect(x, y, w, h, fill);
            button.fontSize = size; button.normal.background = Texture2D.whiteTexture;
            button.normal.textColor = locked ? white : primary ? Color.black : white; button.hover.textColor = Color.white;
            GUI.backgroundColor = fill;
            bool pressed = GUI.Button(new Rect(x, y, w, h), value, button);
            GUI.backgroundColor = Color.white;
            if (locked && Event.current.type == EventType.Repaint)
            {
                GUI.color = white; GUI.DrawTexture(new Rect(x + 14, y + (h - 28) / 2, 24, 28), lockIcon);
                GUI.color = Color.white;
            }
            return pressed;
        }

        /// <summary>
        /// Formats seconds as mm:ss.mmm after rounding to the nearest millisecond. For example,
        /// 83.4567 becomes 83457 ms, shown as "01:23.457". Minutes do not wrap, so 3600 s shows
        /// "60:00.000". Negative input gives the dashed placeholder.
        /// </summary>
        public static string TimeText(double seconds)
        {
            if (seconds < 0) return "--:--.---";
            long ms = (long)Math.Round(seconds * 1000, MidpointRounding.AwayFromZero);
            return $"{ms / 60000:00}:{ms / 1000 % 60:00}.{ms % 1000:000}";
        }

        Color PlayerColor(int p)
        {
            return p == 0 ? orange : blue;
        }

        /// <summary>
        /// Minus and plus stepper that returns the new count. Input is clamped to 1..MaxLaps before
        /// drawing, so an out-of-range value comes back changed even without a click. Each button
        /// is disabled at its bound, and the caller's GUI.enabled is respected and restored.
        /// </summary>
        int LapStepper(int value, float x, float y, float w, float h)
        {
            value = Mathf.Clamp(value, 1, RaceSetup.MaxLaps);
            bool enabled = GUI.enabled;
            float side = h + 8;
            GUI.enabled = enabled && value > 1;
            if (Button("−", x, y, side, h, false, 27)) value--;
            GUI.enabled = enabled;
            T(value + " 圈", x + side + 6, y, w - 2 * side - 12, h, 24, white, TextAnchor.MiddleCenter);
            GUI.enabled = enabled && value < RaceSetup.MaxLaps;
            if (Button("+", x + w - side, y, side, h, false, 27)) value++;
            GUI.enabled = enabled;
            return value;
        }

        /// <summary>
        /// Per-event entry point. Layout and MouseMove are skipped, and so is everything until a
        /// car exists. The GUI matrix is then set up and exactly one screen is chosen: spectating,
        /// menu, results, or the race HUD with its overlays.
        /// </summary>
        void OnGUI()
        {
            var currentEvent = Event.current;
            if (currentEvent.type == EventType.Layout ||
                currentEvent.type == EventType.MouseMove)
                return;
            if (game == null || game.cars.Count == 0) return;
            Init();
            scale = UIScale;
            var area = MobileDrive.Area;
            W = area.width / scale; H = area.height / scale;
            // Moves the origin to the drive area's top-left, converting its bottom-origin y with
            // Screen.height - yMax, and scales uniformly.
            GUI.matrix = Matrix4x4.TRS(new Vector3(area.x, Screen.height - area.yMax, 0), Quaternion.identity, Vector3.one * scale);
            FieldsBegin();
            try
            {
            if (game.online != null && game.online.Spectating) { OnlineSpectatorLobby(); return; }
            if (game.state == RaceState.Menu) { Portal(); return; }
            // Results appear once the race is finished. While it is still finishing, they appear
            // immediately unless a human has retired, in which case they wait until finishWait
            // reaches 4.
            if (game.state == RaceState.Finished ||
                (game.state == RaceState.Finishing
                 && (!game.cars.Exists(c => game.IsHuman(c) && c.retired) || game.finishWait >= 4f)))
            {
                if (game.championship.Active) { CupResults(); return; }
                Finish(); return;
            }
            game.FillRanked(hudOrder);
            // Each racing player gets an equal vertical slice of the canvas, drawn in its own
            // group so the HUD uses local coordinates.
            for (int p = 0; p < game.racePlayers; p++)
            {
                float pw = W / game.racePlayers;
                GUI.BeginGroup(new Rect(p * pw, 0, pw, H));
                PlayerHUD(p, pw);
                GUI.EndGroup();
            }
            WeatherOverlay();
            if (game.racePlayers == 2) Rect(W / 2 - 2, 0, 4, H, new Color(.015f, .025f, .04f));
            if (game.state == RaceState.Paused) Pause();
            if (game.online != null && game.online.Active && game.online.Overlay) OnlineRaceMenu();
            }
            finally
            {
                // FieldsEnd runs here so it pairs with FieldsBegin despite the early returns
                // above.
                FieldsEnd();
            }
        }

        /// <summary>
        /// Shown while it rains or the track is still damp above 0.001. It sits lower while car 0
        /// is in the pit and higher in split screen, and shows grip as a whole percentage.
        /// </summary>
        void WeatherOverlay()
        {
            if (game.weather == null || (!game.weather.Raining && game.weather.Wetness <= .001f)) return;
            float y = game.cars[0].pit.Phase != PitPhase.Driving ? 400 : game.racePlayers == 2 ? 210 : 244;
            Rect(W / 2 - 180, y, 360, 32, ink);
            T(game.weather.Status + " · 抓地力 " + (game.cars[0].tyres.Grip * 100).ToString("F0") + "%", W / 2 - 172, y + 1, 344, 30, 18, white, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Rect for race notices. Split screen spans the slice minus 18 px margins. A single screen
        /// starts at x = 356 and is width - 632 wide on desktop, so 1600 gives 968, or width - 803
        /// (at least 120) with touch controls.
        /// </summary>
        public static Rect NoticeArea(float width, bool split)
        {
            return split ? new Rect(18, 123, width - 36, 123) :
                new Rect(356, 123, MobileDrive.Enabled ? Mathf.Max(120, width - 803) : width - 632, 174);
        }

        /// <summary>
        /// Draws the five start lights above the notice area and then shrinks the area by 43 px so
        /// notices go below them. The lens texture is built once with alpha = 19.5 - distance from
        /// the centre, giving a disc with a one-pixel soft edge. The first LitCount lights are
        /// bright red.
        /// </summary>
        void DrawStartLights(ref Rect area)
        {
            if (game.startSignal == null || !game.startSignal.ShowLights) return;
            if (startLens == null)
            {
                startLens = new Texture2D(40, 40, TextureFormat.RGBA32, false);
                var pixels = new Color[40 * 40];
                for (int y = 0; y < 40; y++)
                    for (int x = 0; x < 40; x++)
                        pixels[y * 40 + x] = new Color(1, 1, 1,
                            Mathf.Clamp01(19.5f - Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(20, 20))));
                startLens.SetPixels(pixels); startLens.Apply();
            }
            float startX = area.center.x - 103;
            Rect(startX - 9, area.y, 224, 40, ink);
            for (int i = 0; i < 5; i++)
            {
                GUI.color = i < game.startSignal.LitCount ? new Color(1f, .035f, .015f)
                    : new Color(.22f, .055f, .055f);
                GUI.DrawTexture(new Rect(startX + i * 44, area.y + 4, 32, 32), startLens);
            }
            GUI.color = Color.white;
            area.y += 43; area.height -= 43;
        }

        /// <summary>
        /// Frees the textures created in code; the cached Resources images are only dropped from
        /// their dictionary.
        /// </summary>
        void OnDestroy()
        {
            if (startLens != null) Destroy(startLens);
            if (lockIcon != null) Destroy(lockIcon);
            if (ersDisc != null) Destroy(ersDisc);
            DestroyMobileTextures();
        }

        /// <summary>
        /// In-race HUD for one player inside that player's slice. It shows the header with position
        /// and laps, the tyre and lap-time panels while driving, the leaderboard outside Time
        /// Trial, and then either the pit panel or the notices. Speed, ERS, minimap, view buttons,
        /// touch controls and the crew penalty banner follow.
        /// </summary>
        void PlayerHUD(int player, float width)
        {
            var car = game.cars[player]; Color c = PlayerColor(player);
            bool split = game.racePlayers == 2;
            var order = hudOrder;
            // A final rank wins once set; otherwise the live position is this car's index in
            // hudOrder plus one.
            int rank = car.finalRank > 0 ? car.finalRank : order.IndexOf(car) + 1;
            Rect(17, 18, width - 34, 96, ink); Rect(17, 18, 5, 96, c);
            T("P" + (player + 1) + " · " + car.team + " · " + game.track.Definition.Name
                + (game.championship.Active ? $" / 第{game.championship.Round + 1}站" : ""),
                35, 25, width - 335, 38, 27, c);
            T(game.setup.mode==RaceMode.TimeTrial ? "单人赛模式"
                : (game.online != null && game.online.Active ? "联机 · " : "") + "位置 " + rank + " / " + game.cars.Count, 35, 69, 245, 30, 22, white);
            if (game.setup.mode == RaceMode.TimeTrial && game.ghost != null && game.ghost.HistoricBest > 0)
                T("历史最佳总成绩 " + TimeText(game.ghost.HistoricBest), 300, 102, width - 610, 25, 16, white);
            if (game.ghost != null)
                T(game.ghost.Label, 300, 69, width - 610, 30, 17, new Color(.35f, .9f, 1));
            // Shows the lap being driven, capped at the race length. For example, 2 laps completed
            // of 5 shows 3 / 5, and a finished car stays at 5 / 5.
            T(car.retired ? "DNF · 退赛" : (car.progress.finished ? "完成 " : "圈数 ") + Mathf.Min(car.progress.laps + 1, game.raceLaps) + " / " + game.raceLaps, width - 290, 24, 253, 38, 29, white, TextAnchor.MiddleRight);
            // Time shown is the retirement time, the finish time once it is not negative, or the
            // running race time.
            T(TimeText(car.retired ? car.retiredAt : car.finishSeconds >= 0 ? car.finishSeconds : game.raceTime), width - 290, 66, 253, 35, 25, white, TextAnchor.MiddleRight);
            if (car.pit.Phase == PitPhase.Driving)
            {
                float topY = split ? 255 : 125, panelW = split ? 285 : 322;
                Rect(17, topY, panelW, 117, ink);
                Rect(17, topY, 4, 117, TyreConfig.Colour(car.tyres.Kind));
                T("当前轮胎  " + TyreConfig.Label(car.tyres.Kind), 31, topY + 7, panelW - 24, 29, 21, TyreConfig.Colour(car.tyres.Kind));
                T("速度指数  " + shownIndex[player].ToString("F3") + "×", 31, topY + 40, panelW - 24, 32, 24, white);
                T(car.OffRoad
                    ? "路外极速 " + (VehiclePhysics.OffRoadMultiplier*100).ToString("0.#")
                        + "% · 抓地 " + (VehiclePhysics.OffRoadGripMultiplier*100).ToString("0.#") + "%"
                    : "本套轮胎  " + car.tyres.EquivalentLaps.ToString("F2") + " 圈", 31, topY + 79, panelW - 24, 29, 19, muted);
                Rect(width - 257, topY, 240, 92, ink);
                // After finishing, the last completed lap's duration replaces the running lap
                // timer.
                T(car.retired ? "退赛 · 本圈未完成"
                    : "本圈 " + TimeText(car.progress.finished ? car.progress.lapDurations[car.progress.laps - 1]
                        : game.raceTime - car.progress.lapStartedAt), width - 244, topY + 11, 218, 32, 20, white);
                T("最佳 " + TimeText(game.BestLap(car)), width - 244, topY + 49, 218, 28, 18, c);
            }
            if (game.setup.mode != RaceMode.TimeTrial)
            {
                float boardY = split ? 384 : 336, boardW = split ? 302 : 350;
                Rect(17, boardY, boardW, 269, ink);
                T("排名 / 车队", 29, boardY + 2, boardW - 128, 27, 16, muted);
                T("距第一", boardW - 73, boardY + 2, 80, 27, 16, muted, TextAnchor.MiddleRight);
                // Leaderboard rows are 29 px apart; the gap column is measured against the leader,
                // order[0].
                for (int i = 0; i < order.Count; i++)
                {
                    var peer = order[i]; float y = boardY + 28 + i * 29; Color rowColor = peer == car ? c : white;
                    T((i + 1).ToString(), 29, y, 25, 28, 17, rowColor);
                    T(peer.team + (peer.aiPit.Active ? " · 进站" : ""), 57, y, boardW - 141, 28, 17, rowColor);
                    T(RaceTimeline.Label(peer, order[0], game.raceTime), boardW - 88, y, 95, 28, 17, rowColor, TextAnchor.MiddleRight);
                }
            }
            // While online, a car that has not finished or retired can withdraw once the room
            // reports a champion.
            if (game.online != null && game.online.Active && !string.IsNullOrEmpty(game.online.Room.champion)
                && !car.Done && Button("退赛并返回房间大厅", width - 320, 244, 300, 40, false, 20))
                game.online.Retire();
            // Clearing this while driving makes the next stop start with no tyre or repair
            // selected.
            if (car.pit.Phase == PitPhase.Driving) pitEditing[player]=false;
            if (car.pit.Phase != PitPhase.Driving && !car.CrewControlsLocked) PitPanel(player, width);
            else
            {
                var area = NoticeArea(width, split);
                var lines = game.notices[player].Collect(game, car);
                DrawStartLights(ref area); if (game.state == RaceState.Countdown)
                    lines.Insert(0, game.online != null && game.online.Active && game.online.Room.state == "loading"
                        ? "等待所有玩家加载赛道…"
                        : "发车倒计时 " + Mathf.CeilToInt(game.countdown) + " · 灯灭起步");
                else if (game.startSignal != null && game.startSignal.ShowLights)
                    lines.Insert(0, "灯灭，起步！");
                if (game.help) lines.Add(MobileDrive.Enabled
                    ? "双指可同时转向和加速 · 刹车键停车后倒车"
                    : player == 0
                    ? "方向键驾驶 · C视角 · R复位 · H隐藏操作说明"
                    : "W/S/A/D驾驶 · V视角 · T复位 · H隐藏操作说明");
                // Rows share the area height up to 28 px each, and the font follows the row height
                // up to 20.
                float line = Mathf.Min(28f, area.height / Mathf.Max(1, lines.Count));
                for (int i = 0; i < lines.Count; i++)
                {
                    float y = area.y + i * line;
                    // Moderate damage notices flash red when DamageWarning.Flash says so for the
                    // current race time.
                    bool flashingDamage = lines[i].StartsWith("中度损坏") && DamageWarning.Flash(car.damage, game.raceTime);
                    Rect(area.x, y, area.width, line - 2, flashingDamage ? new Color(.75f,.14f,.025f, .96f) : new Color(.022f, .033f, .047f, .9f));
                    T(lines[i], area.x + 9, y, area.width - 18, line - 2, (int)Mathf.Min(20, line - 3), flashingDamage ? white : i == lines.Count - 1 && game.help ? white : orange, TextAnchor.MiddleCenter);
                }
                // The pit service button appears only when the car is stopped in its own box
                // within the stop speed, has held still long enough, and is not done.
                if (!car.Done && car.inPitLane && PitLane.InBox(car.teamId, car.distance, car.lateral)
                    && TyreConfig.WithinStopSpeed(car.speed) && car.pit.StationarySeconds >= TyreConfig.StopHoldSeconds
                    && Button("打开进站服务", width / 2 - 135, split ? 380 : 260, 270, 42, false, 20))
                    game.OpenPit(player);
            }
            float telemetryY = MobileDrive.Enabled ? 225 : H - 229;
            float telemetryWidth = MobileDrive.Enabled ? 184 : 231;
            float speedHeight = MobileDrive.Enabled ? 104 : 138;
            // Speed is shown in km/h as three digits, so 12 km/h reads "012". Gear 0 is shown as
            // R, and the ERS panel is placed from the same telemetry position.
            Rect(width - telemetryWidth - 17, telemetryY, telemetryWidth, speedHeight, ink); T(((int)(car.GroundSpeed * 3.6f)).ToString("000"), width - telemetryWidth - 5, telemetryY + 5, telemetryWidth - 65, 56, MobileDrive.Enabled ? 43 : 57, white); T(car.engineState.Gear == 0 ? "R" : car.engineState.Gear.ToString(), width - 68, telemetryY + 7, 40, 52, MobileDrive.Enabled ? 32 : 42, c); T("KM/H · " + ((int)car.engineState.Rpm) + " RPM", width - telemetryWidth - 4, telemetryY + 70, telemetryWidth - 14, 24, MobileDrive.Enabled ? 14 : 17, muted); ERSStatus(player, width, telemetryY, telemetryWidth);
            // The minimap is left out only for split screen with touch controls.
            if (!MobileDrive.Enabled || !split)
            {
                float mapW = MobileDrive.Enabled ? 174 : 227, mapH = MobileDrive.Enabled ? 98 : 127;
                float mapX = MobileDrive.Enabled ? width - 435 : 17, mapY = MobileDrive.Enabled ? 125 : H - 218;
                Rect(mapX, mapY, mapW, mapH, ink);
                GUI.DrawTexture(new Rect(mapX + 7, mapY + 7, mapW - 14, mapH - 21), game.minimap);
                foreach (var other in game.cars)
                {
                    var mp = game.Map(other.position);
                    // Map points fill a 512×256 frame with 10 px margins and spans of 492 and 236,
                    // scaled to the drawn map, with y flipped. For example, mp.x = 0 lands 10/512
                    // across and mp.x = 1 lands 502/512 across.
                    Rect(mapX + 7 + (10 + mp.x * 492) / 512 * (mapW - 14) - 3,
                        mapY + 7 + (1 - (10 + mp.y * 236) / 256) * (mapH - 21) - 3, 6, 6, other == car ? c : other.color);
                }
            }
            float viewY = MobileDrive.Enabled ? split ? 570 : H - 58 : H - 71f, viewButtonWidth = split ? 144 : 210, viewCentre = width / 2f;
            // The view buttons show each player's keyboard shortcut numbers.
            if (Button("车外 " + (player == 0 ? "1" : "4"), viewCentre - viewButtonWidth - 8, viewY, viewButtonWidth, 44, game.ViewMode(player) != 1, 19)) game.SetView(0, player);
            if (Button("车内 " + (player == 0 ? "2" : "5"), viewCentre + 8, viewY, viewButtonWidth, 44, game.ViewMode(player) == 1, 19)) game.SetView(1, player);
            MobileControls(player, width);
            if (car.CrewControlsLocked)
            {
                Rect(width / 2 - 240, 174, 480, 78, lockedRed);
                T("撞到维修人员 · 罚时 " + car.LastCrewPenalty.ToString("F0") + " 秒", width / 2 - 226, 179, 452, 30, 23, white, TextAnchor.MiddleCenter);
                T("驾驶暂锁 · 剩余 " + car.crewPenaltyRemaining.ToString("F1") + " 秒", width / 2 - 226, 213, 452, 30, 22, orange, TextAnchor.MiddleCenter);
            }
        }

        /// <summary>
        /// Pit stop panel. During selection the choices start empty on the first frame of the stop.
        /// Tyre buttons toggle, and repair can be chosen only when the damage is repairable. After
        /// confirmation the remaining work time and the chosen service are shown.
        /// </summary>
        void PitPanel(int player, float width)
        {
            var car = game.cars[player];
            float panelW = Mathf.Min(660, width - 50), x = (width - panelW) / 2, y = 123;
            Rect(x, y, panelW, 265, new Color(.025f, .04f, .055f, .97f));
            Rect(x, y, panelW, 4, PlayerColor(player));
            if (car.pit.Phase == PitPhase.Selecting)
            {
                if (!pitEditing[player]){
                    pitChoice[player]=-1;pitRepair[player]=false;pitEditing[player]=true;
                }
                T("进站项目 · 选好后统一确认", x + 14, y + 9, panelW - 28, 32, 25, white);
                T("轮胎（可不更换） · 雨胎每站常备", x + 14, y + 44, panelW - 28, 26, 18, muted);
                // Four tyre kinds (0–3) are offered here, one more than on the setup pages.
                // Pressing the selected one again clears it.
                for (int i = 0; i < 4; i++)
                {
                    float w = (panelW - 58) / 4f;
                    var kind=(TyreKind)i;
                    if (Button(TyreConfig.Label(kind)+" "+TyreConfig.NewIndex[i].ToString("F2"),
                        x + 14 + i * (w + 10), y + 78, w, 43, pitChoice[player] == i, 19))
                        pitChoice[player] = pitChoice[player] == i ? -1 : i;
                }
                GUI.enabled = car.damage.Repairable;
                if (Button(pitRepair[player] ? "✓ 维修车身" : car.damage.Repairable ? "选择维修车身" : "车身完好 · 无需维修",
                    x + 14, y + 135, (panelW - 38) / 2, 43, pitRepair[player], 19))
                    pitRepair[player]=!pitRepair[player];
                GUI.enabled=true;
                // Work runs in parallel, so the estimate is the longer of the tyre service and the
                // repair time. For example, a 3 s tyre change with an 8 s repair gives 8 s. With
                // nothing chosen it is 0, and confirm stays disabled.
                float duration=Mathf.Max(pitChoice[player]>=0?TyreConfig.ServiceSeconds:0,
                    pitRepair[player]?CrashRules.RepairSeconds(car.damage.Grade):0);
                T("并行作业 · 预计 "+duration.ToString("F1")+" 秒",x+panelW/2+5,y+135,panelW/2-20,43,19,white,TextAnchor.MiddleCenter);
                GUI.enabled=duration>0;
                // When no tyre is chosen, kind 0 is passed along with changesTyres = false.
                if(Button("确认并开始作业",x+14,y+198,(panelW-38)*0.62f,48,true,22))
                    game.ConfirmPitService(player,(TyreKind)Mathf.Max(0,pitChoice[player]),
                        pitChoice[player]>=0,pitRepair[player]);
                GUI.enabled=true;
                // Drawing stops after cancelling because the pit state has changed.
                if(Button("取消并驶离",x+24+(panelW-38)*0.62f,y+198,(panelW-38)*0.38f,48,false,20)) {game.CancelPit(player);return;}
            }
            else
            {
                pitEditing[player]=false;
                string service=car.pit.Service==PitService.Both?"换胎 + 维修"
                    : car.pit.Service==PitService.Repair?"维修":"换胎";
                T("车队作业 · "+service, x + 14, y + 23, panelW - 28, 40, 27, orange, TextAnchor.MiddleCenter);
                T(car.pit.Remaining.ToString("F1") + " 秒", x + 14, y + 75, panelW - 28, 54, 36, white, TextAnchor.MiddleCenter);
                T(car.pit.ChangesTyres ? "本次安装：" + TyreConfig.Label(car.pit.Selected) : "保留当前轮胎", x + 14, y + 141, panelW - 28, 32, 21, white, TextAnchor.MiddleCenter);
                T("人员撤离后恢复驾驶 · 比赛继续计时", x + 14, y + 200, panelW - 28, 34, 19, muted, TextAnchor.MiddleCenter);
            }
        }

        /// <summary>
        /// Modal pause overlay centred on the canvas, offering resume, restart or return to setup.
        /// </summary>
        void Pause()
        {
            Rect(0, 0, W, H, new Color(0, 0, 0, .72f)); float x = W / 2 - 330, y = H / 2 - 165;
            Rect(x, y, 660, 330, ink); T("比赛已暂停", x + 30, y + 20, 600, 56, 38, white);
            if (Button("继续比赛 ESC", x + 30, y + 95, 600, 56, true, 22)) game.Pause();
            if (Button("重新开始", x + 30, y + 175, 280, 52)) game.Restart();
            if (Button("退出本场 / 返回设置", x + 326, y + 175, 304, 52)) game.ReturnToMenu();
            T("已保存的有效单人赛成绩不会丢失", x + 30, y + 245, 600, 36, 20, muted);
        }

        /// <summary>
        /// Results screen. It shows each human's summary, a podium and the full order outside Time
        /// Trial, and paged lap times for one selected player.
        /// </summary>
        void Finish()
        {
            GUI.BeginGroup(new Rect((W - 1600) / 2, 0, 1600, H));
            Rect(0, 0, 1600, H, ink);
            var ranking = game.Ranked(); bool timeTrial = game.setup.mode == RaceMode.TimeTrial;
            T(timeTrial ? "单人赛完成 · 本场成绩" : "比赛结果 · 颁奖", 50, 25, 1500, 64, 45, white, TextAnchor.MiddleCenter);
            for (int p = 0; p < game.racePlayers; p++)
            {
                var result = game.cars[p]; T(result.team + "  ·  " + (result.retired ? "DNF 退赛" : timeTrial ? "总成绩 " + TimeText(result.finishSeconds) : "第 " + result.finalRank + " 名  /  " + TimeText(result.finishSeconds)), 80 + p * 750, 103, game.racePlayers == 1 ? 1440 : 700, 44, 29, PlayerColor(p), TextAnchor.MiddleCenter);
            }
            if (timeTrial && game.ghost != null)
                T(game.ghost.GapLabel, 80, 151, 1440, 32, 22,
                    new Color(.35f, .9f, 1), TextAnchor.MiddleCenter);
            if (!timeTrial)
            {
                var finishers = ranking.FindAll(c => c.progress.finished);
                // Podium slots left to right are second, first and third. Heights come from py =
                // 235, 210 and 260 with the column height 360 - py, so the winner's column is the
                // tallest at 150 px. Places with no finisher show as vacant.
                int[] podium = { 1, 0, 2 };
                for (int slot = 0; slot < 3; slot++)
                {
                    int place = podium[slot]; RaceCar winner = place < finishers.Count ? finishers[place] : null;
                    float px = 345 + slot * 310, py = place == 0 ? 210 : place == 1 ? 235 : 260;
                    Rect(px, py, 288, 360 - py, new Color(.13f, .16f, .2f));
                    T(winner == null ? "—" : winner.team, px, py - 42, 288, 40, 22, white, TextAnchor.MiddleCenter);
                    T(winner == null ? "空缺" : place == 0 ? "冠军" : place == 1 ? "亚军" : "季军", px, py + 15, 288, 60, 36, place == 0 ? orange : muted, TextAnchor.MiddleCenter);
                }
                for (int i = 0; i < ranking.Count; i++)
                {
                    var result = ranking[i]; float y = 381 + i * 29;
                    T(result.retired ? "DNF" : "P" + (i + 1), 190, y, 70, 27, 19, muted);
                    T(result.team, 280, y, 600, 27, 20, game.IsHuman(result) ? PlayerColor(result.id) : white);
                    T(result.retired ? "退赛" : result.progress.finished ? TimeText(result.finishSeconds) : "未完赛 · " + result.progress.laps + "圈", 1000, y, 400, 27, 20, muted, TextAnchor.MiddleRight);
                }
            }
            // Lap pages hold ten laps each, with at least one page. For example, 23 laps give 3
            // pages, and the page is clamped whenever the player or lap count changes.
            resultPlayer = Mathf.Clamp(resultPlayer, 0, game.racePlayers - 1);
            var lapCar = game.cars[resultPlayer];
            int pages = Mathf.Max(1, Mathf.CeilToInt(lapCar.progress.laps / 10f));
            resultPage = Mathf.Clamp(resultPage, 0, pages - 1);
            float lapY = timeTrial ? 195 : 634;
            T(timeTrial ? "五圈全部有效才入总成绩榜 · 单圈仅供参考" : "有效单圈计入最佳 · 无效圈单独标记",
                90, lapY, 720, 36, 23, white);
            // The label names the other player: viewing player 1 (index 0) offers player 2.
            if (game.racePlayers == 2 && Button("查看玩家 " + (2 - resultPlayer) + " 单圈", 850, lapY, 270, 36, false, 19))
            {
                resultPlayer = 1 - resultPlayer; resultPage = 0;
            }
            if (Button("上一页", 1140, lapY, 132, 36, false, 18))
                resultPage = Mathf.Max(0, resultPage - 1);
            if (Button("下一页", 1286, lapY, 132, 36, false, 18))
                resultPage = Mathf.Min(pages - 1, resultPage + 1);
            for (int i = 0; i < 10; i++)
            {
                int lap = resultPage * 10 + i;
                if (lap >= lapCar.progress.laps) break;
                // Five laps per row, 286 px apart, in two rows 43 px apart; invalid laps are
                // greyed and marked.
                float x = 90 + (i % 5) * 286, y = lapY + 46 + (i / 5) * 43;
                T("圈" + (lap + 1) + " " + TimeText(lapCar.progress.lapDurations[lap])
                    + (lapCar.progress.validLaps[lap] ? "" : " 无效"),
                    x, y, 280, 37, 20, lapCar.progress.validLaps[lap] ? white : muted);
            }
            if (game.accounts != null) T(game.accounts.LoggedIn ? game.accounts.SaveStatus + " · " + game.GetComponent<GhostCloud>().Status : "游客 / 休闲比赛：仅显示本场成绩", 80, 765, 1440, 35, 20, muted, TextAnchor.MiddleCenter);
            // Restart also resets the lap page so the next results start at page one.
            if (Button(game.online != null && game.online.Active
                ? game.online.IsHost ? "回到赛前大厅" : "等待房主返回大厅" : "再跑一次",
                430, 822, 350, 55, true, 24))
            {
                resultPage = 0; game.Restart();
            }
            if (Button(game.online != null && game.online.Active ? "离开联机房间" : "返回设置 / 个人主页",
                805, 822, 375, 55, false, 24))
            {
                resultPage = 0; game.ReturnToMenu();
            }
            GUI.EndGroup();
        }
    }
}
