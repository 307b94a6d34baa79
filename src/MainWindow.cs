/*
 * Holds the shared state of the launcher's main window: page numbers, flags and counters for the
 * status, queue, server pick, presence and second-hub features, and references to the controls
 * those features update. It also holds constant data used to build the interface, such as a scroll
 * bar style in XAML, the privacy notice text and icon path geometry. Aux sorts the page numbers
 * into two groups. ParkSwitchAsk fits the confirmParkSwitch delegate type, so the standard
 * park-change prompt can be plugged into it.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using WinFormsClipboard = System.Windows.Forms.Clipboard;
using WinFormsPanel = System.Windows.Forms.Panel;
using WpfButton = System.Windows.Controls.Button;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace FENDANIX
{
internal partial class MainWindow : Window
{
    /// <summary>
    /// Page numbers stored in step, maxReached, returnTo and mainStep. Clans is declared further
    /// down as 10 and fills the gap between Settings (9) and Servers (11), so the pages run from 0
    /// through 13 with no gaps.
    /// </summary>
    const int Account = 0, Find = 1, Install = 2, Test = 3, Pad = 4, Play = 5;
    const int Support = 6, Friends = 7, Membership = 8, Settings = 9, Servers = 11;
    /// <summary>
    /// Tb22 is the same value as Quarirel (12), so a test against either one also matches the
    /// other. Giving them different values would make them two separate pages.
    /// </summary>
    const int Quarirel = 12, Tb22 = Quarirel, Tb22Friends = 13;
    const string Tb22Discord = "https://discord.gg/quarirel";

    int step;
    int maxReached;
    int token;
    int returnTo;
    string platform;
    GameInstall game;
    bool checkOk;
    StatusInfo live;
    bool signInBusy;
    bool serverBusy;
    bool roleBusy;
    bool playBusy;
    bool closed;
    int statusMisses;
    DowntimeInfo downtime;
    /// <summary>
    /// Starts at DateTime.MinValue, so it is earlier than any real timestamp it is compared with.
    /// </summary>
    DateTime downtimeSeen = DateTime.MinValue;
    const int DowntimeGraceMinutes = 5;
    bool queued;
    bool queueBusy;
    bool queueQuiet;
    bool queueBalloon;
    int queueEpoch;
    int queuePosition;
    DateTime queueQuietUntil = DateTime.MinValue;
    GameInstall queueGame;
    const string QueueKeep = "Keep the launcher open. The game starts by itself when your slot is ready.";
    const string PrioUrl = "https://fendanix.example/prio";

    string selectedServer;
    string queueServer;
    bool parkSelectionExplicit;
    const int PickGoneAfter = 3;
    int pickMisses;
    object pickSeen;
    Func<string, Task<bool>> confirmParkSwitch;

    int statusEpoch;
    bool statusKnown;
    /// <summary>
    /// -1 lies outside the page range 0 to 13, so it can never be taken for a real page. mainStep
    /// starts at the same value.
    /// </summary>
    int resume = -1;

    Border railBox;
    Border footCard;
    Border serverBox;
    Border chip;
    Border vcPill, repPill, hintPill, tierPill, linkPart, avatar;
    Border buildLine;
    TextBlock buildIcon;
    bool canPick;
    int mainStep = -1;
    bool pingBusy;
    bool nameBusy;
    /// <summary>
    /// Readonly, so this and the other readonly fields below are set only while the window is being
    /// constructed and keep the same instance for the window's lifetime.
    /// </summary>
    readonly ScrollViewer pageScroll;
    Border frame;

    readonly string shotPath;
    readonly SocialHub social;
    readonly SocialView friendsView;
    System.Windows.Forms.NotifyIcon tray;
    bool noticeBusy;
    bool guardBusy;
    readonly PresenceConfig presenceConfig;
    long startingMs;
    bool closeAfterGame;
    int noGameTicks;
    string presenceInvite;
    DateTime presenceInviteAt = DateTime.MinValue;
    long lastPlayMs;
    Func<string, string, bool> askNotice;

    Grid root;
    bool quitting;

    /// <summary>
    /// A complete ScrollBar style that declares its own XAML namespaces, so it can be parsed
    /// without any outer markup. The track is reversed so that its minimum is at the top. The
    /// page-up and page-down areas are invisible and can't take focus, which leaves only an
    /// 8-pixel-wide thumb. The alpha of the thumb colour rises from 40 at rest to 80 on hover and
    /// A6 while dragging, so it grows more opaque as you interact with it.
    /// </summary>
    internal const string SlimScrollBar =
        @"<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ScrollBar'>
  <Setter Property='Width' Value='8'/><Setter Property='MinWidth' Value='8'/><Setter Property='Background' Value='Transparent'/>
  <Setter Property='Template'><Setter.Value>
    <ControlTemplate TargetType='ScrollBar'>
      <Grid Background='Transparent'>
        <Track x:Name='PART_Track' IsDirectionReversed='True'>
          <Track.DecreaseRepeatButton><RepeatButton Command='ScrollBar.PageUpCommand' Opacity='0' Focusable='False'/></Track.DecreaseRepeatButton>
          <Track.IncreaseRepeatButton><RepeatButton Command='ScrollBar.PageDownCommand' Opacity='0' Focusable='False'/></Track.IncreaseRepeatButton>
          <Track.Thumb><Thumb><Thumb.Template>
            <ControlTemplate TargetType='Thumb'>
              <Border x:Name='bar' CornerRadius='2' Margin='4,2,0,2' Background='#40F3EAD8'/>
              <ControlTemplate.Triggers>
                <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bar' Property='Background' Value='#80F3EAD8'/></Trigger>
                <Trigger Property='IsDragging' Value='True'><Setter TargetName='bar' Property='Background' Value='#A6F3EAD8'/></Trigger>
              </ControlTemplate.Triggers>
            </ControlTemplate>
          </Thumb.Template></Thumb></Track.Thumb>
        </Track>
      </Grid>
    </ControlTemplate>
  </Setter.Value></Setter>
</Style>";

    TextBlock padIcon;
    TextBlock padName;
    TextBlock padNote;
    Border[] padChips;
    Border[] padSup;
    TextBlock[] padChipText;
    TranslateTransform stickL;
    TranslateTransform stickR;
    const int FarMs = 100;
    const int FarExtraMs = 40;

    /// <summary>
    /// A verbatim literal, so its line breaks and leading spaces are part of the text. Changing the
    /// indentation in the source also changes what is shown.
    /// </summary>
    const string PrivacyText = @"TB Hub privacy: what is sent, what stays on your PC

Everything below goes only to the FENDANIX server, over a certificate-checked connection. Nothing is sold or shared.

Your account
  - Your launcher session, and the accounts you link: Discord (id and name, from Discord sign-in), Epic or Steam
    (account id, from the game's login or Steam sign-in).
  - Status checks: the launcher version, the server you picked and ping times to the servers.
  - Friends and Clans: what you do on those pages (requests, invites, joins, check-ins).

TB Guard (anti-cheat), only while NBA 2K21 is running
  - Checks this PC for cheat programs and tools, and tells FENDANIX what it finds.
  - An id for this PC, scrambled (hashed) first, so a ban stays with the PC.
  TB Guard never reads your documents, photos, messages or screen.

Discord status (Settings, Discord; you can switch it off)
  - Your FENDANIX place and server, shown on your Discord profile by the Discord app on this PC.

Kept on this PC only
  - Settings (launcher.cfg), your session (encrypted for your Windows user), the launcher's logs, and the FENDANIX
    files it puts in your game folder (Settings, Remove takes those out again).

FENDANIX uses this to run the servers, show friends and clans, and keep cheaters out.
Questions, or to have your data removed: the FENDANIX Discord, discord.gg/fendanix
";

    ImageSource bannerPicture;
    /// <summary>
    /// Declared apart from the other page numbers but part of the same sequence; see Aux.
    /// </summary>
    const int Clans = 10;
    Atmosphere atmosphere;
    Grid railHost;
    Grid railPanel;
    FrameworkElement railMarkRow;
    FrameworkElement railFoot;
    FrameworkElement railShade;
    FrameworkElement scrim;
    FrameworkElement backLink;
    FrameworkElement winButtons;
    bool railOpen;
    bool opened;
    Grid paneGrid;
    Grid main;
    DockPanel stageDock;
    bool ambientGame;

    /// <summary>
    /// Icon geometry in WPF path markup. The coordinates fit a 24 by 24 box, so the icons line up
    /// when drawn at the same size.
    /// </summary>
    const string IcClans = "M12,3 L20,6 V12 C20,16.5 16.6,20 12,21 C7.4,20 4,16.5 4,12 V6 Z";
    const string IcMember = "M12,3 L14.6,8.6 L20.6,9.3 L16.1,13.4 L17.3,19.4 L12,16.5 L6.7,19.4 L7.9,13.4 L3.4,9.3 L9.4,8.6 Z";
    /// <summary>
    /// Draws two slider lines, each with a gap where a knob sits. Each knob is a circle drawn as
    /// two half arcs, because a single arc that ends where it starts draws nothing. For example,
    /// the top knob runs from x 14 to 18, centred on 16,7, which is exactly the gap between h10 and
    /// M18.
    /// </summary>
    const string IcSettings = "M4,7 h10 M18,7 h2 M4,17 h4 M12,17 h8 "
        + "M14,7 a2,2 0 1 0 4,0 a2,2 0 1 0 -4,0 "
        + "M8,17 a2,2 0 1 0 4,0 a2,2 0 1 0 -4,0";
    const string IcChat = "M4,5 h16 v11 H9 l-5,4 z";
    const string IcBolt = "M13,2 L4,14 h7 l-1,8 l9,-12 h-7 z";
    const string IcShirt =
        "M9,3 L4,5 L2,10 L5,11.5 V21 H19 V11.5 L22,10 L20,5 L15,3 " +
        "C14.4,4.6 13.2,5.4 12,5.4 C10.8,5.4 9.6,4.6 9,3 Z";
    const string ShirtsUrl = "https://shirts.fendanix.example";
    /// <summary>
    /// IcChev points right and IcLauncher points down; both use the same 6-unit strokes.
    /// </summary>
    const string IcChev = "M9,6 l6,6 l-6,6";
    const string IcLauncher = "M6,9 l6,6 l6,-6";
    bool accountOpen;
    Grid accountLayer;
    FrameworkElement accountCard;

    /// <summary>
    /// Returns true for pages 6 through 13 and false for 0 through 5. For example, Aux(Play) with
    /// Play at 5 is false, and Aux(Clans) with Clans at 10 is true. Because Tb22 shares Quarirel's
    /// value, it also counts. A new page number has to be added here if it belongs to this group.
    /// </summary>
    static bool Aux(int s)
    {
        return s == Support || s == Friends || s == Clans || s == Membership
            || s == Settings || s == Servers || s == Quarirel || s == Tb22Friends;
    }

    FrameworkElement paneHead;
    Border parkPill;
    Border rolePill;
    Border friendsPill;
    Border liveChip;
    Border artCard;
    Border statusPanel;
    Border changePark;
    Border vcRow;
    Border hintRow;
    Border roleRow;
    Border friendsRow;
    FrameworkElement headLine1;
    FrameworkElement headLine2;
    FrameworkElement acts;
    FrameworkElement playGlow;
    FrameworkElement playGlowHover;
    FrameworkElement repBar;
    FrameworkElement sideCol;
    ScaleTransform artZoom;
    LiveEvent eventShown;

    const string IcFolder = "M3,6 h6 l2,2 h10 v11 H3 z";
    const string IcReport = "M9,3 h6 v3 H9 z M7,4.5 H5 V21 h14 V4.5 h-2 M8,11 h8 M8,15 h5";
    FrameworkElement ChangeParkIcon;
    double settingsOffset;
    DateTime settingsHold;
    static ImageSource coin;
    Border repBadgeBox;
    string repBadgeLevel;
    FrameworkElement queueHead;
    FrameworkElement queueWords;
    string shownRegion;
    /// <summary>
    /// A shackle arc of radius 5 sits on top of a rectangular body that runs from y 11 to 21.
    /// </summary>
    const string IcLock =
        "M7,11 V8 a5,5 0 0 1 10,0 v3 M5,11 h14 v10 H5 z";
    Grid tb22Hero;
    Tb22Status alphaStatus;
    bool alphaNoteBad;
    bool alphaBusy;
    bool alphaPickGame;
    int alphaEpoch;
    SocialHub tb22Social;
    SocialView tb22FriendsView;
    bool tb21Linking;
    bool alphaRoleBusy;
    bool alphaRoleLink;
    bool alphaLoggedOut;
    int alphaWatch;

    ClanInfo clanShown;
    bool clanSaidGood;
    bool clanBusy;
    bool clanTimerHooked;

    /// <summary>
    /// Passes the message to Ask along with a fixed title and two fixed button labels, and returns
    /// whatever Ask's task gives. Its signature matches confirmParkSwitch, so it can be assigned to
    /// that field directly.
    /// </summary>
    Task<bool> ParkSwitchAsk(string message)
    {
        return Ask("Change park?", message, "Switch park", "Stay in line");
    }
}
}
