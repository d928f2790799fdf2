/*
 * Names sparse integer type codes as an internal enum, so code elsewhere in the assembly can
 * switch on a name instead of a raw number. Every member has an explicit value because the codes
 * fall into separate ranges (single digits, the 1000s, 2000s, 3000s, 4000s, 5000s, 6000s and
 * 10000s), so reordering or inserting members cannot shift them.
 */
namespace RallaRen
{
	/// <summary>
	/// The underlying type is int, and casting an int that matches no member still gives a valid
	/// value, so a switch over this enum needs a default branch.
	/// </summary>
	internal enum PsrTypeCode
	{
		/// <summary>
		/// Being zero, this is what default(PsrTypeCode) and an unset field of this type hold.
		/// </summary>
		PST_UNKNOWN = 0,
		PST_SubGenericContainerCompleted = 1,
		PST_IRRAtom = 2,
		PST_PSS = 3,
		PST_SubGenericContainerException = 4,
		/// <summary>
		/// No member has the value 5, 8 or 9, so those codes show as plain numbers in ToString.
		/// </summary>
		PST_ClientSignal1 = 6,
		PST_ClientSignal2 = 7,
		PST_PowerPointStateInfoAtom = 10,
		/// <summary>
		/// Codes jump from 10 to 1000 here, and the names below fall into thousand-sized groups.
		/// </summary>
		PST_Document = 1000,
		PST_DocumentAtom = 1001,
		PST_EndDocument = 1002,
		PST_SlideBase = 1004,
		PST_SlideBaseAtom = 1005,
		PST_Slide = 1006,
		PST_SlideAtom = 1007,
		PST_Notes = 1008,
		PST_NotesAtom = 1009,
		PST_Environment = 1010,
		PST_SlidePersistAtom = 1011,
		PST_Scheme = 1012,
		PST_SchemeAtom = 1013,
		PST_DocViewInfo = 1014,
		PST_SSlideLayoutAtom = 1015,
		PST_MainMaster = 1016,
		PST_SSSlideInfoAtom = 1017,
		PST_SlideViewInfo = 1018,
		PST_GuideAtom = 1019,
		PST_ViewInfo = 1020,
		PST_ViewInfoAtom = 1021,
		PST_SlideViewInfoAtom = 1022,
		PST_VPptConvertnfo = 1023,
		PST_VPptConvertnfoAtom = 1024,
		PST_SSDocInfoAtom = 1025,
		PST_Summary = 1026,
		PST_Texture = 1027,
		PST_VBASlideInfo = 1028,
		PST_VBASlideInfoAtom = 1029,
		PST_DocRoutingSlip = 1030,
		PST_OutlineViewInfo = 1031,
		PST_SorterViewInfo = 1032,
		PST_ExObjList = 1033,
		PST_ExObjListAtom = 1034,
		PST_PPDrawingGroup = 1035,
		PST_PPDrawing = 1036,
		PST_NamedShows = 1040,
		PST_NamedShow = 1041,
		PST_NamedShowSlides = 1042,
		PST_List = 2000,
		PST_FontCollection = 2005,
		PST_ListPlaceholder = 2017,
		PST_BookmarkCollection = 2019,
		PST_SoundCollection = 2020,
		PST_SoundCollAtom = 2021,
		PST_Sound = 2022,
		PST_SoundData = 2023,
		PST_BookmarkSeedAtom = 2025,
		PST_GuideList = 2026,
		PST_RunArray = 2028,
		PST_RunArrayAtom = 2029,
		PST_ArrayElementAtom = 2030,
		PST_Int4ArrayAtom = 2031,
		PST_ColorSchemeAtom = 2032,
		PST_OEShape = 3008,
		PST_ExObjRefAtom = 3009,
		PST_OEPlaceholderAtom = 3011,
		PST_GrColor = 3020,
		PST_GRectAtom = 3025,
		PST_GRatioAtom = 3031,
		PST_GScaling = 3032,
		PST_GPointAtom = 3034,
		/// <summary>
		/// 3998 and 3999 sit just below 4000, so a range test for the 4000s group would leave these
		/// two out.
		/// </summary>
		PST_OutlineTextRefAtom = 3998,
		PST_TextHeaderAtom = 3999,
		PST_TextCharsAtom = 4000,
		PST_StyleTextPropAtom = 4001,
		PST_BaseTextPropAtom = 4002,
		PST_TxMasterStyleAtom = 4003,
		PST_TxCFStyleAtom = 4004,
		PST_TxPFStyleAtom = 4005,
		PST_TextRulerAtom = 4006,
		PST_TextBytesAtom = 4008,
		PST_FontEntityAtom = 4023,
		PST_FontEmbedData = 4024,
		PST_TypeFace = 4025,
		PST_CString = 4026,
		PST_ExternalObject = 4027,
		PST_MetaFile = 4033,
		PST_ExOleObj = 4034,
		PST_ExOleObjAtom = 4035,
		PST_ExPlainLinkAtom = 4036,
		PST_CorePict = 4037,
		PST_CorePictAtom = 4038,
		PST_ExPlainAtom = 4039,
		PST_SrKinsoku = 4040,
		PST_Handout = 4041,
		PST_ExEmbed = 4044,
		PST_ExEmbedAtom = 4045,
		PST_ExLink = 4046,
		PST_ExLinkAtom = 4047,
		PST_BookmarkEntityAtom = 4048,
		PST_SrKinsokuAtom = 4050,
		PST_ExHyperlinkAtom = 4051,
		PST_ExPlain = 4053,
		PST_ExPlainLink = 4054,
		PST_ExHyperlink = 4055,
		PST_SlideNumberMCAtom = 4056,
		PST_HeadersFooters = 4057,
		PST_HeadersFootersAtom = 4058,
		PST_RecolorEntryAtom = 4062,
		PST_PowerText = 4064,
		PST_EmFormatAtom = 4065,
		PST_CharFormatAtom = 4066,
		PST_ParaFormatAtom = 4067,
		PST_MasterText = 4068,
		PST_RulerEntity = 4069,
		PST_RulerTabArrayAtom = 4070,
		PST_RecolorInfoAtom = 4071,
		PST_ExQuickTime = 4073,
		PST_ExQuickTimeMovie = 4074,
		PST_ExQuickTimeMovieData = 4075,
		PST_ExSubscription = 4076,
		PST_ExSubscriptionSection = 4077,
		PST_ExControl = 4078,
		PST_ExControlAtom = 4079,
		PST_SlideListWithText = 4080,
		PST_AnimationInfoAtom = 4081,
		PST_InteractiveInfo = 4082,
		PST_InteractiveInfoAtom = 4083,
		PST_SlideList = 4084,
		PST_UserEditAtom = 4085,
		PST_CurrentUserAtom = 4086,
		PST_DateTimeMCAtom = 4087,
		PST_GenericDateMCAtom = 4088,
		PST_HeaderMCAtom = 4089,
		PST_FooterMCAtom = 4090,

		/// <summary>
		/// After 4090 the codes resume at 4100, and nothing is named 4091 through 4099.
		/// </summary>
		PST_ExMediaAtom = 4100,
		PST_ExVideo = 4101,
		PST_ExAviMovie = 4102,
		PST_ProgTags = 5000,
		PST_ProgTagsAtom = 5001,
		PST_ProgTag = 5002,
		PST_PrintOptions = 6000,
		PST_PersistPtrFullBlock = 6001,
		PST_PersistPtrIncrementalBlock = 6002,
		PST_GScalingAtom = 10001,
		PST_GrColorAtom = 10002,
		/// <summary>
		/// At 10003 this is one above the highest other code, 10002, so it works as an exclusive
		/// upper bound.
		/// </summary>
		PST_LAST = 10003
	}
}
