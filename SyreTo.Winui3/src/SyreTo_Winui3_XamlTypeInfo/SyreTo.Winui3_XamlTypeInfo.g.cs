using System;
using System.Collections.Concurrent;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Text;
namespace SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        private int LookupTypeIndexByName(string typeName)
        {
            if (_typeNameTable == null)
            {
                InitTypeTables();
            }
            for (int i=0; i<_typeNameTable.Length; i++)
            {
                if(string.CompareOrdinal(_typeNameTable[i], typeName)==0)
                {
                   return i;
                }
            }
            return -1;
        }
        private int LookupTypeIndexByType(Type type)
        {
            if (_typeTable == null)
            {
                InitTypeTables();
            }
            for (int i=0; i<_typeTable.Length; i++)
            {
                if(type == _typeTable[i])
                {
                    return i;
                }
            }
            return -1;
        }
        // Activate methods
        private object Activate_0_XamlControlsResources() { return new global::Microsoft.UI.Xaml.Controls.XamlControlsResources(); } 
        private object Activate_4_BooleanToVisibilityConverter() { return new global::SyreTo.Winui3.Converters.BooleanToVisibilityConverter(); } 
        private object Activate_5_BooleanToVisibilityInverseConverter() { return new global::SyreTo.Winui3.Converters.BooleanToVisibilityInverseConverter(); } 
        private object Activate_6_BooleanNegationConverter() { return new global::SyreTo.Winui3.Converters.BooleanNegationConverter(); } 
        private object Activate_7_BooleanToValidationColorConverter() { return new global::SyreTo.Winui3.Converters.BooleanToValidationColorConverter(); } 
        private object Activate_8_BooleanToValidationIconConverter() { return new global::SyreTo.Winui3.Converters.BooleanToValidationIconConverter(); } 
        private object Activate_9_EmptyStringToCollapsedConverter() { return new global::SyreTo.Winui3.Converters.EmptyStringToCollapsedConverter(); } 
        private object Activate_10_EqualityToBooleanConverter() { return new global::SyreTo.Winui3.Converters.EqualityToBooleanConverter(); } 
        private object Activate_11_BooleanToStringConverter() { return new global::SyreTo.Winui3.Converters.BooleanToStringConverter(); } 
        private object Activate_12_HalfValueConverter() { return new global::SyreTo.Winui3.Converters.HalfValueConverter(); } 
        private object Activate_13_DateTimeToDisplayConverter() { return new global::SyreTo.Winui3.Converters.DateTimeToDisplayConverter(); } 
        private object Activate_14_FileSizeBytesConverter() { return new global::SyreTo.Winui3.Converters.FileSizeBytesConverter(); } 
        private object Activate_15_PathToImageSourceConverter() { return new global::SyreTo.Winui3.Converters.PathToImageSourceConverter(); } 
        private object Activate_20_TabViewItem() { return new global::Microsoft.UI.Xaml.Controls.TabViewItem(); } 
        private object Activate_25_TabViewItemTemplateSettings() { return new global::Microsoft.UI.Xaml.Controls.TabViewItemTemplateSettings(); } 
        private object Activate_28_ItemsView() { return new global::Microsoft.UI.Xaml.Controls.ItemsView(); } 
        private object Activate_34_ItemCollectionTransitionProvider() { return new global::Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider(); } 
        private object Activate_35_ScrollView() { return new global::Microsoft.UI.Xaml.Controls.ScrollView(); } 
        private object Activate_39_AnnotatedScrollBar() { return new global::Microsoft.UI.Xaml.Controls.AnnotatedScrollBar(); } 
        private object Activate_42_UniformGridLayout() { return new global::Microsoft.UI.Xaml.Controls.UniformGridLayout(); } 
        private object Activate_43_VirtualizingLayout() { return new global::Microsoft.UI.Xaml.Controls.VirtualizingLayout(); } 
        private object Activate_48_ItemContainer() { return new global::Microsoft.UI.Xaml.Controls.ItemContainer(); } 
        private object Activate_49_FlatGalleryView() { return new global::SyreTo.Winui3.Controls.FlatGalleryView(); } 
        private object Activate_51_GalleryToolbar() { return new global::SyreTo.Winui3.Controls.GalleryToolbar(); } 
        private object Activate_53_PieChartControl() { return new global::SyreTo.Winui3.Controls.PieChartControl(); } 
        private object Activate_55_ItemsRepeater() { return new global::Microsoft.UI.Xaml.Controls.ItemsRepeater(); } 
        private object Activate_59_StackLayout() { return new global::Microsoft.UI.Xaml.Controls.StackLayout(); } 
        private object Activate_60_ThumbnailCarouselControl() { return new global::SyreTo.Winui3.Controls.ThumbnailCarouselControl(); } 
        private object Activate_61_ImageModel() { return new global::SyreTo.Core.Models.ImageModel(); } 
        private object Activate_65_WindowEx() { return new global::WinUIEx.WindowEx(); } 
        private object Activate_73_MicaBackdrop() { return new global::Microsoft.UI.Xaml.Media.MicaBackdrop(); } 
        private object Activate_76_MainWindow() { return new global::MainWindow(); } 
        private object Activate_77_FlatPhotoGallery() { return new global::SyreTo.Winui3.Controls.FlatPhotoGallery(); } 
        private object Activate_88_ScrollPresenter() { return new global::Microsoft.UI.Xaml.Controls.Primitives.ScrollPresenter(); } 
        private object Activate_92_AboutPage() { return new global::SyreTo.Winui3.Views.AboutPage(); } 
        private object Activate_99_InfoBar() { return new global::Microsoft.UI.Xaml.Controls.InfoBar(); } 
        private object Activate_104_InfoBarTemplateSettings() { return new global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings(); } 
        private object Activate_105_GalleryV2Page() { return new global::SyreTo.Winui3.Views.GalleryV2Page(); } 
        private object Activate_106_GalleryV2ViewModel() { return new global::SyreTo.Winui3.ViewModels.GalleryV2ViewModel(); } 
        private object Activate_107_InitialSetupPage() { return new global::SyreTo.Winui3.Views.InitialSetupPage(); } 
        private object Activate_109_HandCursorButton() { return new global::SyreTo.Winui3.Controls.HandCursorButton(); } 
        private object Activate_110_MainPage() { return new global::SyreTo.Winui3.Views.MainPage(); } 
        private object Activate_113_CountToVisibilityConverter() { return new global::SyreTo.Winui3.Helpers.CountToVisibilityConverter(); } 
        private object Activate_114_ProgressBar() { return new global::Microsoft.UI.Xaml.Controls.ProgressBar(); } 
        private object Activate_117_ProgressRing() { return new global::Microsoft.UI.Xaml.Controls.ProgressRing(); } 
        private object Activate_119_MediaFoldersPage() { return new global::SyreTo.Winui3.Views.MediaFoldersPage(); } 
        private object Activate_121_BreadcrumbBar() { return new global::Microsoft.UI.Xaml.Controls.BreadcrumbBar(); } 
        private object Activate_122_PeopleMergePage() { return new global::SyreTo.Winui3.Views.PeopleMergePage(); } 
        private object Activate_124_Expander() { return new global::Microsoft.UI.Xaml.Controls.Expander(); } 
        private object Activate_128_PeoplePage() { return new global::SyreTo.Winui3.Views.PeoplePage(); } 
        private object Activate_130_PersonDetailsPage() { return new global::SyreTo.Winui3.Views.PersonDetailsPage(); } 
        private object Activate_132_GridSplitter() { return new global::CommunityToolkit.WinUI.Controls.GridSplitter(); } 
        private object Activate_137_PhotoDetailsPage() { return new global::SyreTo.Winui3.Views.PhotoDetailsPage(); } 
        private object Activate_139_PhotoDetailsViewModel() { return new global::SyreTo.Winui3.ViewModels.PhotoDetailsViewModel(); } 
        private object Activate_140_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<string>(); } 
        private object Activate_141_Collection() { return new global::System.Collections.ObjectModel.Collection<string>(); } 
        private object Activate_142_ScaleValueConverter() { return new global::SyreTo.Winui3.Converters.ScaleValueConverter(); } 
        private object Activate_143_PhotoGalleryPage() { return new global::SyreTo.Winui3.Views.PhotoGalleryPage(); } 
        private object Activate_144_PhotoGalleryViewModel() { return new global::SyreTo.Winui3.ViewModels.PhotoGalleryViewModel(); } 
        private object Activate_145_AlternationIndexToBrushConverter() { return new global::SyreTo.Winui3.Converters.AlternationIndexToBrushConverter(); } 
        private object Activate_146_ProcessingProgressPage() { return new global::SyreTo.Winui3.Views.ProcessingProgressPage(); } 
        private object Activate_148_SettingsAppearancePage() { return new global::SyreTo.Winui3.Views.SettingsAppearancePage(); } 
        private object Activate_150_SettingsDebugPage() { return new global::SyreTo.Winui3.Views.SettingsDebugPage(); } 
        private object Activate_151_NumberBox() { return new global::Microsoft.UI.Xaml.Controls.NumberBox(); } 
        private object Activate_158_SettingsFacialRecognitionPage() { return new global::SyreTo.Winui3.Views.SettingsFacialRecognitionPage(); } 
        private object Activate_159_SettingsLicencePage() { return new global::SyreTo.Winui3.Views.SettingsLicencePage(); } 
        private object Activate_160_SettingsLogsPage() { return new global::SyreTo.Winui3.Views.SettingsLogsPage(); } 
        private object Activate_161_EnumToBooleanConverter() { return new global::SyreTo.Winui3.Helpers.EnumToBooleanConverter(); } 
        private object Activate_162_EnumToVisibilityConverter() { return new global::SyreTo.Winui3.Helpers.EnumToVisibilityConverter(); } 
        private object Activate_163_SettingsPage() { return new global::SyreTo.Winui3.Views.SettingsPage(); } 
        private object Activate_164_SettingsProcessingPage() { return new global::SyreTo.Winui3.Views.SettingsProcessingPage(); } 
        private object Activate_165_SettingsStartupPage() { return new global::SyreTo.Winui3.Views.SettingsStartupPage(); } 
        private object Activate_166_SettingsStoragePage() { return new global::SyreTo.Winui3.Views.SettingsStoragePage(); } 
        private object Activate_167_SetupCompletePage() { return new global::SyreTo.Winui3.Views.SetupCompletePage(); } 
        private object Activate_168_SetupWelcomePage() { return new global::SyreTo.Winui3.Views.SetupWelcomePage(); } 
        private object Activate_169_NavigationView() { return new global::Microsoft.UI.Xaml.Controls.NavigationView(); } 
        private object Activate_179_NavigationViewTemplateSettings() { return new global::Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings(); } 
        private object Activate_180_NavigationViewItem() { return new global::Microsoft.UI.Xaml.Controls.NavigationViewItem(); } 
        private object Activate_183_InfoBadge() { return new global::Microsoft.UI.Xaml.Controls.InfoBadge(); } 
        private object Activate_184_NavigationHelper() { return new global::SyreTo.Winui3.Helpers.NavigationHelper(); } 
        private object Activate_187_StatsPage() { return new global::SyreTo.Winui3.Views.StatsPage(); } 
        private object Activate_189_TagsPage() { return new global::SyreTo.Winui3.Views.TagsPage(); } 
        private object Activate_191_NavigationViewHeaderBehavior() { return new global::SyreTo.Winui3.Behaviors.NavigationViewHeaderBehavior(); } 
        private object Activate_195_WebView2() { return new global::Microsoft.UI.Xaml.Controls.WebView2(); } 
        private object Activate_199_WebViewPage() { return new global::SyreTo.Winui3.Views.WebViewPage(); } 
        private object Activate_201_TreeViewNode() { return new global::Microsoft.UI.Xaml.Controls.TreeViewNode(); } 
        private void StaticInitializer_0_XamlControlsResources() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources).TypeHandle) ;}
        private void StaticInitializer_4_BooleanToVisibilityConverter() { RuntimeHelpers.RunClassConstructor(typeof(global::SyreTo.Winui3.Converters.BooleanToVisibilityConverter).TypeHandle) ;}
        private void StaticInitializer_5_BooleanToVisibilityInverseConverter() { RuntimeHelpers.RunClassConstructor(typeof(global::SyreTo.Winui3.Converters.BooleanToVisibilityInverseConverter).TypeHandle) ;}
        private void StaticInitializer_6_BooleanNegationConverter() { RuntimeHelpers.RunClassConstructor(typeof(global::SyreTo.Winui3.Converters.BooleanNegationConverter).TypeHandle) ;}
        private void StaticInitializer_7_BooleanToValidationColorConverter() { RuntimeHelpers.RunClassConstructor(typeof(global::SyreTo.Winui3.Converters.BooleanToValidationColorConverter).TypeHandle) ;}
        private void StaticInitializer_8_BooleanToValidationIconConverter() { RuntimeHelpers.RunClassConstructor(typeof(global::SyreTo.Winui3.Converters.BooleanToValidationIconConverter).TypeHandle) ;}
        private void StaticInitializer_9_EmptyStringToCollapsedConverter() { RuntimeHelpers.RunClassConstructor(typeof(global::SyreTo.Winui3.Converters.EmptyStringToCollapsedConverter).TypeHandle) ;}
        private void StaticInitializer_10_EqualityToBooleanConverter() { RuntimeHelpers.RunClassConstructor(typeof(global::SyreTo.Winui3.Converters.EqualityToBooleanConverter).TypeHandle) ;}
        private void StaticInitializer_11_BooleanToStringConverter() { RuntimeHelpers.RunClassConstructor(typeof(global::SyreTo.Winui3.Converters.BooleanToStringConverter).TypeHandle) ;}
        private void StaticInitializer_12_HalfValueConverter() { RuntimeHelpers.RunClassConstructor(typeof(global::SyreTo.Winui3.Converters.HalfValueConverter).TypeHandle) ;}
        private void StaticInitializer_13_DateTimeToDisplayConverter() { RuntimeHelpers.RunClassConstructor(typeof(global::SyreTo.Winui3.Converters.DateTimeToDisplayConverter).TypeHandle) ;}
        private void StaticInitializer_14_FileSizeBytesConverter() { RuntimeHelpers.RunClassConstructor(typeof(global::SyreTo.Winui3.Converters.FileSizeBytesConverter).TypeHandle) ;}
        private void StaticInitializer_15_PathToImageSourceConverter() { RuntimeHelpers.RunClassConstructor(typeof(global::SyreTo.Winui3.Converters.PathToImageSourceConverter).TypeHandle) ;}
        private void StaticInitializer_17_CornerRadius() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.CornerRadius).TypeHandle) ;}
        private void StaticInitializer_18_ValueType() { RuntimeHelpers.RunClassConstructor(typeof(global::System.ValueType).TypeHandle) ;}
        private void StaticInitializer_20_TabViewItem() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TabViewItem).TypeHandle) ;}
        private void StaticInitializer_25_TabViewItemTemplateSettings() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TabViewItemTemplateSettings).TypeHandle) ;}
        private void StaticInitializer_27_Thickness() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Thickness).TypeHandle) ;}
        private void StaticInitializer_28_ItemsView() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ItemsView).TypeHandle) ;}
        private void StaticInitializer_30_ItemsViewSelectionMode() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ItemsViewSelectionMode).TypeHandle) ;}
        private void StaticInitializer_31_Enum() { RuntimeHelpers.RunClassConstructor(typeof(global::System.Enum).TypeHandle) ;}
        private void StaticInitializer_32_Layout() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.Layout).TypeHandle) ;}
        private void StaticInitializer_34_ItemCollectionTransitionProvider() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider).TypeHandle) ;}
        private void StaticInitializer_35_ScrollView() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ScrollView).TypeHandle) ;}
        private void StaticInitializer_37_IReadOnlyList() { RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.Generic.IReadOnlyList<object>).TypeHandle) ;}
        private void StaticInitializer_38_IScrollController() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.Primitives.IScrollController).TypeHandle) ;}
        private void StaticInitializer_39_AnnotatedScrollBar() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.AnnotatedScrollBar).TypeHandle) ;}
        private void StaticInitializer_40_IList() { RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.AnnotatedScrollBarLabel>).TypeHandle) ;}
        private void StaticInitializer_41_AnnotatedScrollBarLabel() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.AnnotatedScrollBarLabel).TypeHandle) ;}
        private void StaticInitializer_42_UniformGridLayout() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.UniformGridLayout).TypeHandle) ;}
        private void StaticInitializer_43_VirtualizingLayout() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.VirtualizingLayout).TypeHandle) ;}
        private void StaticInitializer_44_UniformGridLayoutItemsStretch() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch).TypeHandle) ;}
        private void StaticInitializer_45_UniformGridLayoutItemsJustification() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification).TypeHandle) ;}
        private void StaticInitializer_47_IndexBasedLayoutOrientation() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation).TypeHandle) ;}
        private void StaticInitializer_48_ItemContainer() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ItemContainer).TypeHandle) ;}
        private void StaticInitializer_49_FlatGalleryView() { RuntimeHelpers.RunClassConstructor(typeof(global::SyreTo.Winui3.Controls.FlatGalleryView).TypeHandle) ;}
        private void StaticInitializer_51_GalleryToolbar() { RuntimeHelpers.RunClassConstructor(typeof(global::SyreTo.Winui3.Controls.GalleryToolbar).TypeHandle) ;}
        private void StaticInitializer_53_PieChartControl() { RuntimeHelpers.RunClassConstructor(typeof(global::SyreTo.Winui3.Controls.PieChartControl).TypeHandle) ;}
        private void StaticInitializer_54_IEnumerable() { RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.IEnumerable).TypeHandle) ;}
        private void StaticInitializer_55_ItemsRepeater() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ItemsRepeater).TypeHandle) ;}
        private void StaticInitializer_58_ItemsSourceView() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ItemsSourceView).TypeHandle) ;}
        private void StaticInitializer_59_StackLayout() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.StackLayout).TypeHandle) ;}
        private void StaticInitializer_60_ThumbnailCarouselControl() { RuntimeHelpers.RunClassConstructor(typeof(global::SyreTo.Winui3.Controls.ThumbnailCarouselControl).TypeHandle) ;}
        private void StaticInitializer_61_ImageModel() { RuntimeHelpers.RunClassConstructor(typeof(global::SyreTo.Core.Models.ImageModel).TypeHandle) ;}
        private void StaticInitializer_62_DatabaseService() { RuntimeHelpers.RunClassConstructor(typeof(global::SyreTo.Core.DataBase.DatabaseService).TypeHandle) ;}
        private void StaticInitializer_63_ISearchService() { RuntimeHelpers.RunClassConstructor(typeof(global::SyreTo.Core.Services.Search.ISearchService).TypeHandle) ;}
        private void StaticInitializer_64_GalleryNavigationContext() { RuntimeHelpers.RunClassConstructor(typeof(global::SyreTo.Winui3.Services.GalleryNavigationContext).TypeHandle) ;}
        private void StaticInitializer_65_WindowEx() { RuntimeHelpers.RunClassConstructor(typeof(global::WinUIEx.WindowEx).TypeHandle) ;}
        private void StaticInitializer_67_AppWindow() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Windowing.AppWindow).TypeHandle) ;}
        private void StaticInitializer_68_Icon() { RuntimeHelpers.RunClassConstructor(typeof(global::WinUIEx.Icon).TypeHandle) ;}
        private void StaticInitializer_69_WindowState() { RuntimeHelpers.RunClassConstructor(typeof(global::WinUIEx.WindowState).TypeHandle) ;}
        private void StaticInitializer_70_AppWindowPresenter() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Windowing.AppWindowPresenter).TypeHandle) ;}
        private void StaticInitializer_71_AppWindowPresenterKind() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Windowing.AppWindowPresenterKind).TypeHandle) ;}
        private void StaticInitializer_72_SystemBackdrop() { RuntimeHelpers.RunClassConstructor(typeof(global::WinUIEx.SystemBackdrop).TypeHandle) ;}
        private void StaticInitializer_73_MicaBackdrop() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Media.MicaBackdrop).TypeHandle) ;}
        private void StaticInitializer_75_MicaKind() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Composition.SystemBackdrops.MicaKind).TypeHandle) ;}
        private void StaticInitializer_76_MainWindow() { RuntimeHelpers.RunClassConstructor(typeof(global::MainWindow).TypeHandle) ;}
        private void StaticInitializer_77_FlatPhotoGallery() { RuntimeHelpers.RunClassConstructor(typeof(global::SyreTo.Winui3.Controls.FlatPhotoGallery).TypeHandle) ;}
        private void StaticInitializer_78_IList() { RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.IList).TypeHandle) ;}
        private void StaticInitializer_79_ScrollingScrollBarVisibility() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ScrollingScrollBarVisibility).TypeHandle) ;}
        private void StaticInitializer_80_ScrollingScrollMode() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ScrollingScrollMode).TypeHandle) ;}
        private void StaticInitializer_82_ScrollingContentOrientation() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ScrollingContentOrientation).TypeHandle) ;}
        private void StaticInitializer_83_CompositionPropertySet() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Composition.CompositionPropertySet).TypeHandle) ;}
        private void StaticInitializer_84_CompositionObject() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Composition.CompositionObject).TypeHandle) ;}
        private void StaticInitializer_85_ScrollingChainMode() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ScrollingChainMode).TypeHandle) ;}
        private void StaticInitializer_86_ScrollingRailMode() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ScrollingRailMode).TypeHandle) ;}
        private void StaticInitializer_87_ScrollingInputKinds() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ScrollingInputKinds).TypeHandle) ;}
        private void StaticInitializer_88_ScrollPresenter() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.Primitives.ScrollPresenter).TypeHandle) ;}
        private void StaticInitializer_89_ScrollingInteractionState() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ScrollingInteractionState).TypeHandle) ;}
        private void StaticInitializer_91_ScrollingZoomMode() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ScrollingZoomMode).TypeHandle) ;}
        private void StaticInitializer_92_AboutPage() { RuntimeHelpers.RunClassConstructor(typeof(global::SyreTo.Winui3.Views.AboutPage).TypeHandle) ;}
        private void StaticInitializer_94_AboutViewModel() { RuntimeHelpers.RunClassConstructor(typeof(global::SyreTo.Winui3.ViewModels.AboutViewModel).TypeHandle) ;}
        private void StaticInitializer_95_ObservableRecipient() { RuntimeHelpers.RunClassConstructor(typeof(global::CommunityToolkit.Mvvm.ComponentModel.ObservableRecipient).TypeHandle) ;}
        private void StaticInitializer_96_ObservableObject() { RuntimeHelpers.RunClassConstructor(typeof(global::CommunityToolkit.Mvvm.ComponentModel.ObservableObject).TypeHandle) ;}
        private void StaticInitializer_99_InfoBar() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBar).TypeHandle) ;}
        private void StaticInitializer_100_InfoBarSeverity() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBarSeverity).TypeHandle) ;}
        private void StaticInitializer_102_ICommand() { RuntimeHelpers.RunClassConstructor(typeof(global::System.Windows.Input.ICommand).TypeHandle) ;}
        private void StaticInitializer_104_InfoBarTemplateSettings() { RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings).TypeHandle) ;}
        private void StaticInitializer_105_GalleryV2Page() { RuntimeHelpers.RunClassConstructor(typeof(global::SyreTo.Winui3.Views.GalleryV2Page).TypeHandle) ;}
        private void StaticInitializer_106_GalleryV2ViewModel() { RuntimeHelpers.RunClassConstructor(typeof(global::SyreTo.Winui3.ViewModels.GalleryV2ViewModel).TypeHandle) ;}
        private void StaticInitializer_107_InitialSetupPage() { RuntimeHelpers.RunClassConstructor(typeof(global::SyreTo.Winui3.Views.InitialSetupPage).TypeHandle) ;}

    }
}
