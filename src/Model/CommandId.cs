/*
 * Assigns a numeric id to each command: zero for None, negative sentinels for separators, breaks,
 * no-action, groups and drop-down dummies, and a contiguous hexadecimal block starting at
 * FirstCommonCommandId. Members are grouped by feature under section comments, and each value from
 * 0x064 up to the last test command at 0x191 is used exactly once, so no two ids alias.
 * ATCommandMode is a separate [Flags] enum whose bits are combined with bitwise OR to adjust how a
 * command runs.
 */
using System;

namespace CALBEREL.Atlas.Model
{
    /// <summary>
    /// the player is only used for the common CommandPlayer CommandId's
    /// </summary>
    public enum ATCommandId
    {
        /// <summary>
        /// None is 0, so default(ATCommandId) and any uninitialised field of this type read as None
        /// rather than as a real command.
        /// </summary>
        None = 0x0000,
        /// <summary>
        /// The sentinels -1 to -5 lie below None and outside the positive block, so a test such as
        /// id &gt; 0 separates real command ids from these markers.
        /// </summary>
        Separator = -1,
        ToolbarBreak = -2,
        NoAction = -3,
        Grp = -4,
        DropDownDummy = -5,

        /// <summary>
        /// 0x064 opens the block, and the next member, DropDownDial, is 0x065 = 101, so every later
        /// id is one higher than the one before.
        /// </summary>
        FirstCommonCommandId = 0x064, // 100,

        // DIAL
        DropDownDial = 0x065, // 101
        /// <summary>
        /// Dial ids rise by one: 0x066 = 102, 0x067 = 103, up to DialFax at 0x06F = 111.
        /// </summary>
        DropDownSignalling = 0x066,
        DropDownDrop = 0x067,
        GroupDialCTI = 0x068,
        DialCTIDefault = 0x069,
        DialOffice = 0x06A,
        DialMobile = 0x06B,
        /// <summary>
        /// 0x6C is written without the leading zero but equals 0x06C = 108, so it still falls
        /// between DialMobile 107 and DialHomeOffice 109.
        /// </summary>
        DialPrivate = 0x6C,
        DialHomeOffice = 0x06D,
        DialVoicemail = 0x06E,
        DialFax = 0x06F,
        Dial = 0x070,
        DialDigits = 0x071,
        DialCommandSelector = 0x072, // 114
        /// <summary>
        /// Drop is 0x073 = 115, one past DialCommandSelector at 114.
        /// </summary>
        Drop = 0x073,
        DropSignalling = 0x074,
        DropSignallingPrepareChat = 0x075,
        Answer = 0x076,
        AnswerWithLocalSoftphone = 0x077,
        Hold = 0x078,
        Unhold = 0x079,
        Swaphold = 0x07A,
        Consultation = 0x07B,
        ConsultationRelease = 0x07C,
        ConsultationTransfer = 0x07D,
        ConsultationConference = 0x07E,
        /// <summary>
        /// ConferenceMemberAdd 0x07F = 127 and ConferenceMemberRemove 0x080 = 128 cross the
        /// signed-byte limit; the underlying type is int, so both keep their values.
        /// </summary>
        ConferenceMemberAdd = 0x07F,        
        ConferenceMemberRemove = 0x080,     
        Redirect = 0x081,
        RedirectMobile = 0x082,
        RedirectHomeOffice = 0x083,
        RedirectVoicemail = 0x084,
        RedirectAnyDevice = 0x085,
        BlindTransfer = 0x086,
        SetupConference = 0x087,
        SetupMeeting = 0x088,
        SetupConferenceMemberAdd = 0x089,
        PhoneMute = 0x08A,
        PhoneHandover = 0x08B,
        DropDownCallControl = 0x08C, // 140
        ConferenceMemberMute = 0x08D,
        ConferenceRoomMuteAll = 0x08E,
        ConferenceRoomUnmuteAll = 0x08F,
        ConferenceRoomLock = 0x090,
        ConferenceMemberHide = 0x091,
        TeamCallPickup = 0x092,
        /// <summary>
        /// TeamLineForwarding at 0x093 = 147 ends the call-control group, and the agent group
        /// continues at 148 with no gap.
        /// </summary>
        TeamLineForwarding = 0x093,

        // ACD-related
        AgentLogin = 0x094, // 148,
        /// <summary>
        /// Agent ids run from 0x094 = 148 to DropDownAgent at 0x09A = 154.
        /// </summary>
        AgentLogoff = 0x095,
        AgentReady = 0x096,
        AgentWorkingAfterCall = 0x097,
        AgentBusy = 0x098,
        AgentNotReady = 0x099,
        DropDownAgent = 0x09A,

        // PRESENCE
        DropDownPresence = 0x09B, // 155
        // set presence profile 
        DropDownPresenceSetProfile = 0x09C, // 156
        /// <summary>
        /// The five set-profile members take 0x09D = 157 through 0x0A1 = 161.
        /// </summary>
        DropDownPresenceSetProfileOffline = 0x09D,
        DropDownPresenceSetProfileOnline = 0x09E,
        DropDownPresenceSetProfileDoNotDisturb = 0x09F,
        DropDownPresenceSetProfileBusy = 0x0A0,
        DropDownPresenceSetProfileAway = 0x0A1,
        // update presence profile manually 
        PresenceSetStatus = 0x0A2,
        /// <summary>
        /// PresenceSetStatus before this is 0x0A2 = 162, so these two are 163 and 164.
        /// </summary>
        PresenceSetInfoText = 0x0A3,
        PresenceShowAppointments = 0x0A4,
        // set presence 
        PresenceSetProfile = 0x0A5,
        /// <summary>
        /// SetContactPresence at 0x0A6 = 166 closes presence; ConversationNew follows at 167.
        /// </summary>
        SetContactPresence = 0x0A6,

        // chat conversation
        ConversationNew = 0x0A7, // 167
        ConversationMeetingNew = 0x0A8,
        ConversationClose = 0x0A9,
        ConversationTerminate = 0x0AA,
        ConversationAddContact = 0x0AB,
        ConversationMemberRemove = 0x0AC,
        DropDownConversationMemberRemove = 0x0AD,
        ConversationLeaveMeeting = 0x0AE,
        ConversationMemberWdsSetCtrlLevelView = 0x0AF,
        ConversationMemberWdsSetCtrlLevelInteract = 0x0B0,
        ConversationMemberSetRoleModerator = 0x0B1,
        DropDownConversationMember = 0x0B2,
        ConversationCallNotification = 0x0B3, // 179,
        /// <summary>
        /// The last conversation member is 0x0B4 = 180, one below the toast group at 181.
        /// </summary>
        ConversationSubmitToDatev = 0x0B4,

        // INFO WHEN AVAILABLE TOAST
        // INFO WHEN AVAILABLE DROPDOWN
        // with contact
        DropDownToast = 0x0B5, // 181
        /// <summary>
        /// 0x0B6 = 182 through 0x0B9 = 185 fill the rest of the toast group.
        /// </summary>
        OpenDialPad = 0x0B6,
        DropDownInfoWhenAvailableToast = 0x0B7,
        DummyInfoWhenAvailableToast = 0x0B8,
        DialInfoWhenAvailableToast = 0x0B9,

        // CHAT
        ChatShow = 0x0BA, // 186
        /// <summary>
        /// Chat ids run from 0x0BA = 186 to ChatConnect at 0x0C2 = 194, one below Email at 195.
        /// </summary>
        ChatStart = 0x0BB,
        ChatHide = 0x0BC,
        ChatClose = 0x0BD,
        ChatAccept = 0x0BE,
        ChatOpen = 0x0BF,
        ChatMemberRemove = 0x0C0,
        ChatLoadRecentMessages = 0x0C1,      // 193
        /// <summary>
        /// Reconnects offlinechat session.
        /// </summary>
        ChatConnect = 0x0C2,

        // EMAIL
        Email = 0x0C3, // 195

        // WDS
        WdsSharerStartPresentation = 0x0C4, // 196
        /// <summary>
        /// WDS members span 0x0C4 = 196 to 0x0CB = 203, after which InfoWhenAccessibleAgain takes
        /// 204.
        /// </summary>
        WdsSharerStopPresentation = 0x0C5,
        WdsViewerOpen = 0x0C6,
        WdsViewerClose = 0x0C7,
        WdsViewerUnhold = 0x0C8,
        WdsViewerHideArea = 0x0C9,
        WdsViewerSmartSizingOn = 0x0CA,
        WdsViewerSmartSizingOff = 0x0CB,

        // INFO WHEN ACCESSIBLE AGAIN
        InfoWhenAccessibleAgain = 0x0CC,

        // SEARCH
        SearchJournal = 0x0CD, // 205

        // CONTACT
        ContactCardOpen = 0x0CE, //206
        /// <summary>
        /// Contact ids run from 0x0CE = 206 to OpenCreateGroup at 0x0DE = 222.
        /// </summary>
        ContactMoreDropDown = 0x0CF,
        ContactRemoveFromGroup = 0x0D0,
        ContactAddToGroupDropDown = 0x0D1,
        ContactMoveToGroupDropDown = 0x0D2,
        ContactAddExistingToGroup = 0x0D3,
        ContactMoveExistingToGroup = 0x0D4,
        ContactAddExistingToGroupFavourites = 0x0D5,
        ContactAddExistingToGroupDefault = 0x0D6,
        ContactAddExistingToGroupOther = 0x0D7,
        ContactMoveExistingToGroupFavourites = 0x0D8,
        ContactMoveExistingToGroupDefault = 0x0D9,
        ContactMoveExistingToGroupOther = 0x0DA,
        ShowContactGroups = 0x0DB,
        AddContactToGroup = 0x0DC,
        AddContactToFavoriteGroup = 0x0DD,
        OpenCreateGroup = 0x0DE,

        //CONTACT GROUP
        ContactGroupDropDown = 0x0DF,
        /// <summary>
        /// Contact-group ids continue at 0x0DF = 223 and end at 0x0E4 = 228.
        /// </summary>
        ContactGroupRename = 0x0E0,
        ContactGroupRemove = 0x0E1,
        ContactGroupAddNewContact = 0x0E2,
        ContactGroupAdd = 0x0E3,
        ContactGroupManagement = 0x0E4,

        // CONTACT TEAM
        // CONTACT TEAM GROUP
        ContactTeamGroupManagement = 0x0E5,
        // CONTACT TEAM PANEL TAB CONTEXTMENU
        ContactTeamPanelTabContextMenuDropDown = 0x0E6,
        /// <summary>
        /// These follow the context-menu drop-down at 0x0E6 = 230 and cover 231 to 234.
        /// </summary>
        ContactTeamDisplayOptionSet = 0x0E7,
        ContactTeamDisplayOptionOneLine = 0x0E8,
        ContactTeamDisplayOptionTwoLine = 0x0E9,
        ContactTeamDisplayPositionIsCustomized = 0x0EA,

        // CONTACT TEAM PANEL HEADER SORT
        ContactTeamSortHeader = 0x0EB,
        /// <summary>
        /// Sort ids: the header is 0x0EB = 235, by name 236, by number 237.
        /// </summary>
        ContactTeamSortByName = 0x0EC,
        ContactTeamSortByNumber = 0x0ED,

        // CONTACT TEAM PANEL HEADER VIEW
        ContactTeamViewHeader = 0x0EE,

        /// <summary>
        /// The fourteen view members span 0x0EF = 239 to 0x0FC = 252, since 252 − 239 + 1 = 14.
        /// </summary>
        ContactTeamViewLongFirstnameLongLastname = 0x0EF,
        ContactTeamViewLongLastnameLongFirstname = 0x0F0,
        ContactTeamViewShortFirstnameLongLastname = 0x0F1,
        ContactTeamViewShortLastnameLongFirstname = 0x0F2,
        ContactTeamViewFirstname = 0x0F3,
        ContactTeamViewLastname = 0x0F4,
        ContactTeamViewDisplayname = 0x0F5,
        ContactTeamViewLongFirstnameShortLastname = 0x0F6,
        ContactTeamViewTeamDisplayNumber = 0x0F7,
        ContactTeamViewDepartment = 0x0F8,
        ContactTeamViewPosition = 0x0F9,
        ContactTeamViewCity = 0x0FA,
        ContactTeamViewCompany = 0x0FB,
        ContactTeamViewInfoText = 0x0FC,

        // CONTACT TEAM HEADER
        TeamPanelViewDropDown = 0x0FD,
        TeamPanelDisplayDropDown = 0x0FE,
        TeamPanelSearchResultsDisplayDropDown = 0x0FF,
        /// <summary>
        /// 0x100 = 256 is the first id that no longer fits in one unsigned byte; every later id
        /// needs at least two bytes wherever it is stored.
        /// </summary>
        TeamPanelSearchResultsViewDropDown = 0x100,
        TeamPanelGroupPlusDropDown = 0x101,
        TeamPanelSortDropDown = 0x102,

        // CONTACT TEAM
        ContactTeamPhoneOneClickActionSet = 0x103,
        /// <summary>
        /// These take 0x104 = 260 to 0x106 = 262, after ContactTeamPhoneOneClickActionSet at 259.
        /// </summary>
        ContactTeamPhoneHangUp = 0x104,
        ContactTeamRegisterSet = 0x105,
        ContactRelationshipDropDown = 0x106,

        // CONTACT RELATIONSHIP SET
        ContactRelationshipSet = 0x107,
        /// <summary>
        /// Relationship members run from 0x107 = 263 to ContactRelationshipDiagnostic at 0x110 =
        /// 272.
        /// </summary>
        ContactRelationshipSetDefault = 0x108,
        ContactRelationshipSetNone = 0x109,
        ContactRelationshipSetBlockedPerson = 0x10A,
        ContactRelationshipSetUnknownPerson = 0x10B,
        ContactRelationshipSetExternalPerson = 0x10C,
        ContactRelationshipSetCoworker = 0x10D,
        ContactRelationshipSetTeamMember = 0x10E,
        ContactRelationshipSetAssistant = 0x10F,
        ContactRelationshipDiagnostic = 0x110,

        // contact multiselect
        ContactAddToGroupDropDownMultiselect = 0x111,
        /// <summary>
        /// Multiselect ids occupy 0x111 = 273 through 0x119 = 281.
        /// </summary>
        ContactMoveToGroupDropDownMultiselect = 0x112,
        ContactRemoveFromGroupMultiselect = 0x113,
        ContactRelationshipDropDownMultiselect = 0x114,
        ContactAddExistingToGroupMultiselect = 0x115,
        ContactMoveExistingToGroupMultiselect = 0x116,
        ContactRelationshipSetMultiselect = 0x117,
        ContactRelationshipSetDefaultMultiselect = 0x118,
        ContactListMoreDropDownMultiselect = 0x119,

        // contact dblclick
        ContactDblClickDialOffice = 0x11A,
        /// <summary>
        /// The double-click pair is 282 and 283, and the info-when-available pair then takes 284
        /// and 285.
        /// </summary>
        ContactDblClickSend = 0x11B,

        // contact infowhenavailable
        ContactInfoWhenAvailable = 0x11C,
        ContactInfoWhenAvailableRemove = 0x11D, // 285

        //VideoCall
        VideoOpen = 0x11E,
        /// <summary>
        /// Video ids are 0x11E = 286 and 0x11F = 287.
        /// </summary>
        VideoClose = 0x11F,

        // DASHBOARD
        DashboardOpen = 0x120,
        /// <summary>
        /// Dashboard ids run from 0x120 = 288 to 0x123 = 291.
        /// </summary>
        DashboardClose = 0x121,
        OpenUrl = 0x122,
        DashboardOpenOriginalContact = 0x123,

        // JOURNAL
        JournalRemoveEntry = 0x124,
        /// <summary>
        /// Journal ids run from 0x124 = 292 through 0x136 = 310 with no gaps.
        /// </summary>
        JournalDial = 0x125,
        JournalOpenDropDown = 0x126,
        JournalSetReadOrUnread = 0x127,
        JournalOpenVoiceMail = 0x128,
        JournalOpenFaxViewer = 0x129,
        JournalOpenChat = 0x12A,
        JournalContinueChat = 0x12B,
        JournalContinueGroupChat = 0x12C,
        JournalContinueConference = 0x12D,

        /// <summary>
        /// The journal multiselect members start at 0x12E = 302, straight after
        /// JournalContinueConference at 301.
        /// </summary>
        JournalRemoveEntryMultiselect = 0x12E,
        JournalSetReadMultiselect = 0x12F,
        JournalSetUnReadMultiselect = 0x130,
        JournalCallNotification = 0x131,
        JournalAnswerToastVoiceMail = 0x132,
        JournalAnswerToastFax = 0x133,
        JournalCreateContact = 0x134,
        JournalCopyCallNumber = 0x135,
        JournalSubmitEntryToDatev = 0x136,
        
        // JOURNAL DOUBLECLICK
        JournalDefaultAction = 0x137,
        /// <summary>
        /// The double-click group holds 0x137 = 311 and 0x138 = 312.
        /// </summary>
        JournalSearchAgain = 0x138,
        
        // JOURNAL FOR MEETINGS
        JournalOpenPastMeetingOrConference = 0x139,
        /// <summary>
        /// Meeting journal ids take 0x139 = 313 to 0x143 = 323.
        /// </summary>
        JournalOpenScheduledMeeting = 0x13A,
        JournalOpenActiveMeeting = 0x13B,
        JournalOpenOriginalOutlookMeeting = 0x13C,
        JournalOpenOriginalOffice365Meeting = 0x13D,
        JournalOpenOriginalNotesMeeting = 0x13E,
        JournalMeetingOpenDropDown = 0x13F,
        JournalParticipantsNewGroupChat = 0x140,
        JournalOpenOutlookAppointment = 0x141,
        JournalOpenOffice365Appointment = 0x142,
        JournalOpenNotesAppointment = 0x143,

        // SEND CONTACT
        SendContactAsVcf = 0x144,

        // CONTACTCARD MEDIA BUTTONS
        ContactCardMediaButtonDial = 0x145,
        /// <summary>
        /// Media-button ids run from 0x145 = 325 to 0x147 = 327, after SendContactAsVcf at 324.
        /// </summary>
        ContactCardMediaButtonOpenChat = 0x146,
        // CONTACTCARD MEDIA BUTTON VIDEO
        ContactCardMediaButtonOpenVideo = 0x147,

        // UNIFIED MESSAGING ACTIONS
        UmSendFax = 0x148,
        /// <summary>
        /// Unified-messaging ids run from 0x148 = 328 to 0x14D = 333.
        /// </summary>
        UmSendFaxDropDown = 0x149,
        UmSendFaxDropDownSet = 0x14A,
        UmSendSms = 0x14B,
        UmNewFax = 0x14C,
        UmNewSms = 0x14D,

        // Top Menu
        MainWindowDropDown = 0x14E,
        /// <summary>
        /// Top-menu ids run from 0x14E = 334 to Help at 0x152 = 338.
        /// </summary>
        UserConfiguration = 0x14F,
        VideoTutorials = 0x150,
        Feedback = 0x151,
        Help = 0x152,

        /// <summary>
        /// These four take 0x153 = 339 to 0x156 = 342.
        /// </summary>
        NewEmptySms = 0x153,
        NewEmptyFax = 0x154,
        StartTeamPanel = 0x155,
        OpenAnalyticsWebsite = 0x156,
        
        // Create Meetings
        CreateOutlookMeeting = 0x157,
        /// <summary>
        /// Meeting-creation ids are 0x157 = 343 to 0x159 = 345.
        /// </summary>
        CreateOffice365Meeting = 0x158,
        CreateNotesMeeting = 0x159,

        // Top Right
        ApplicationClose = 0x15A,
        /// <summary>
        /// The top-right pair is 0x15A = 346 and 0x15B = 347.
        /// </summary>
        HelpTeam = 0x15B,

        // Edit Commands
        Undo = 0x15C,
        /// <summary>
        /// Edit commands run from 0x15C = 348 to 0x162 = 354; the image variants follow at 355 to
        /// 358.
        /// </summary>
        Cut = 0x15D,
        Copy = 0x15E,
        Paste = 0x15F,
        PasteExecute = 0x160,
        Delete = 0x161,
        SelectAll = 0x162,

        CutImage = 0x163,
        CopyImage = 0x164,
        PasteImage = 0x165,
        DeleteImage = 0x166,

        /// <summary>
        /// Voicemail file commands are 0x167 = 359 and 0x168 = 360.
        /// </summary>
        UploadVoicemailFileCommand = 0x167,
        DownloadVoicemailFileCommand = 0x168,

        /// <summary>
        /// Call-center ids run from 0x169 = 361 to 0x170 = 368.
        /// </summary>
        CallCenterQueueDetailsOpen = 0x169,
        CallCenterAddAgentToQueue = 0x16A,
        CallCenterRemoveAgentFromQueue = 0x16B,

        CallCenterAgentListItemDropDown = 0x16C,
        CallCenterSupervisorListItemDropDown = 0x16D,
        CallCenterSetQueueAgents = 0x16E,
        CallCenterMoveQueueAgentsUp = 0x16F,
        CallCenterMoveQueueAgentsDown = 0x170,

        // Reminder
        ReminderAdd = 0x171,
        /// <summary>
        /// Reminder ids cover 0x171 = 369 to 0x183 = 387, nineteen members in all.
        /// </summary>
        ReminderCloseWindow = 0x172,
        ReminderEdit = 0x173,
        ReminderSetDone = 0x174,
        ReminderDelete = 0x175,
        ReminderSetNotDone = 0x176,
        ReminderEntryToolbarDropDown = 0x177,
        ReminderWindowToolbarDropDown = 0x178,
        ReminderMakeCall = 0x179,
        ReminderToastDropDownWithContact = 0x17A,
        ReminderToastDropDownWithoutContact = 0x17B,
        ReminderDelayBy15Minutes = 0x17C,
        ReminderDelayBy30Minutes = 0x17D,
        ReminderDelayBy60Minutes = 0x17E,
        ReminderDelayTillTomorrow = 0x17F,
        ReminderDelayUntilAvailable = 0x180,
        ReminderOpenChat = 0x181,
        ReminderOpenContactCard = 0x182,
        ReminderSendContactAsVcf = 0x183,

        // Federation
        FederationOpenContactRequest = 0x184,
        /// <summary>
        /// Federation ids take 0x184 = 388 to 0x186 = 390.
        /// </summary>
        FederationContactRequestDelete = 0x185,
        FederationContactRequestDeleteMulti = 0x186,

        // Team Panel Label
        TeamPanelLabelRename = 0x187,
        /// <summary>
        /// Label ids are 0x187 = 391 to 0x189 = 393, and the web-meeting pair follows at 394 and
        /// 395.
        /// </summary>
        TeamPanelLabelDelete = 0x188,
        TeamPanelLabelAdd = 0x189,

        JoinWebMeeting = 0x18A,
        CreateWebMeetingHidden = 0x18B,

        // Test
        TestSubmenu1 = 0x18C,
        /// <summary>
        /// Test ids run from 0x18C = 396 to 0x191 = 401.
        /// </summary>
        TestSubmenu2 = 0x18D,
        TestSubmenu3 = 0x18E,
        TestCmd1 = 0x18F,
        TestCmd2 = 0x190,
        /// <summary>
        /// At 0x191 = 401 this is the highest id; a command appended after it takes 0x192 = 402 to
        /// keep the block contiguous and free of duplicates.
        /// </summary>
        TestCmd3 = 0x191

    }

    /// <summary>
    /// Each mode is its own bit (1, 2, 4), so NewContextOnExecute | DisabledToUnvisible gives 3.
    /// Default is 0, so HasFlag(Default) is true for every value and cannot detect it. The next
    /// free bit is 0x0008.
    /// </summary>
    [Flags]
    public enum ATCommandMode
    {
        /// <summary>
        /// Standard behaviour.
        /// </summary>
        Default = 0x0000,
        /// <summary>
        /// Force a new <see cref="DataContext"/>for the <see cref="IATCommand.CommandPlayer"/>on <see cref="ATWPFPlayerCommand.PreAction"/>.
        /// This may be useful if current data are not available during command initialisation.
        /// </summary>
        NewContextOnExecute = 0x0001,
        /// <summary>
        /// Disabled commands will be hidden (if supported).
        /// </summary>
        DisabledToUnvisible = 0x0002,
        /// <summary>
        /// Workaround for buggy apps which do not need protection.
        /// </summary>
        ProtectReentrace = 0x0004
    }
}
