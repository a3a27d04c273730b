namespace SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo
{
    using global::System;
    using global::System.CodeDom.Compiler;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Diagnostics;
    using global::System.Runtime.InteropServices;
    using global::Microsoft.UI.Xaml;
    using global::Microsoft.UI.Xaml.Markup;
    using global::Microsoft.UI.Xaml.Data;
    using global::Microsoft.UI.Xaml.Media;
    using global::Microsoft.UI.Xaml.Navigation;
    using global::Microsoft.UI.Xaml.Interop;

    internal partial class XamlTypeInfoProvider
    {
        private
        global::Microsoft.UI.Xaml.Markup.IXamlType CreateXamlType(
            int typeIndex)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType userType;
            string typeName = _typeNameTable[typeIndex];
            global::System.Type type = _typeTable[typeIndex];

            switch(typeIndex)
            {
                case  0: // Microsoft.UI.Xaml.Controls.XamlControlsResources
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.ResourceDictionary"));
                    userType.Activator = Activate_0_XamlControlsResources;
                    userType.StaticInitializer = StaticInitializer_0_XamlControlsResources;
                    userType.DictionaryAdd = MapAdd_0_XamlControlsResources;
                    userType.AddMemberName("UseCompactResources");
                    break;
                case  1:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  2:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  3:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  4: // SyreTo.Winui3.Converters.BooleanToVisibilityConverter
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.Activator = Activate_4_BooleanToVisibilityConverter;
                    userType.StaticInitializer = StaticInitializer_4_BooleanToVisibilityConverter;
                    userType.SetIsLocalType();
                    break;
                case  5: // SyreTo.Winui3.Converters.BooleanToVisibilityInverseConverter
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.Activator = Activate_5_BooleanToVisibilityInverseConverter;
                    userType.StaticInitializer = StaticInitializer_5_BooleanToVisibilityInverseConverter;
                    userType.SetIsLocalType();
                    break;
                case  6: // SyreTo.Winui3.Converters.BooleanNegationConverter
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.Activator = Activate_6_BooleanNegationConverter;
                    userType.StaticInitializer = StaticInitializer_6_BooleanNegationConverter;
                    userType.SetIsLocalType();
                    break;
                case  7: // SyreTo.Winui3.Converters.BooleanToValidationColorConverter
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.Activator = Activate_7_BooleanToValidationColorConverter;
                    userType.StaticInitializer = StaticInitializer_7_BooleanToValidationColorConverter;
                    userType.SetIsLocalType();
                    break;
                case  8: // SyreTo.Winui3.Converters.BooleanToValidationIconConverter
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.Activator = Activate_8_BooleanToValidationIconConverter;
                    userType.StaticInitializer = StaticInitializer_8_BooleanToValidationIconConverter;
                    userType.SetIsLocalType();
                    break;
                case  9: // SyreTo.Winui3.Converters.EmptyStringToCollapsedConverter
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.Activator = Activate_9_EmptyStringToCollapsedConverter;
                    userType.StaticInitializer = StaticInitializer_9_EmptyStringToCollapsedConverter;
                    userType.SetIsLocalType();
                    break;
                case  10: // SyreTo.Winui3.Converters.EqualityToBooleanConverter
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.Activator = Activate_10_EqualityToBooleanConverter;
                    userType.StaticInitializer = StaticInitializer_10_EqualityToBooleanConverter;
                    userType.SetIsLocalType();
                    break;
                case  11: // SyreTo.Winui3.Converters.BooleanToStringConverter
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.Activator = Activate_11_BooleanToStringConverter;
                    userType.StaticInitializer = StaticInitializer_11_BooleanToStringConverter;
                    userType.SetIsLocalType();
                    break;
                case  12: // SyreTo.Winui3.Converters.HalfValueConverter
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.Activator = Activate_12_HalfValueConverter;
                    userType.StaticInitializer = StaticInitializer_12_HalfValueConverter;
                    userType.SetIsLocalType();
                    break;
                case  13: // SyreTo.Winui3.Converters.DateTimeToDisplayConverter
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.Activator = Activate_13_DateTimeToDisplayConverter;
                    userType.StaticInitializer = StaticInitializer_13_DateTimeToDisplayConverter;
                    userType.SetIsLocalType();
                    break;
                case  14: // SyreTo.Winui3.Converters.FileSizeBytesConverter
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.Activator = Activate_14_FileSizeBytesConverter;
                    userType.StaticInitializer = StaticInitializer_14_FileSizeBytesConverter;
                    userType.SetIsLocalType();
                    break;
                case  15: // SyreTo.Winui3.Converters.PathToImageSourceConverter
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.Activator = Activate_15_PathToImageSourceConverter;
                    userType.StaticInitializer = StaticInitializer_15_PathToImageSourceConverter;
                    userType.AddMemberName("DecodeSize");
                    userType.SetIsLocalType();
                    break;
                case  16:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  17: // Microsoft.UI.Xaml.CornerRadius
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));
                    userType.StaticInitializer = StaticInitializer_17_CornerRadius;
                    userType.AddMemberName("TopLeft");
                    userType.AddMemberName("TopRight");
                    userType.AddMemberName("BottomRight");
                    userType.AddMemberName("BottomLeft");
                    break;
                case  18: // System.ValueType
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.StaticInitializer = StaticInitializer_18_ValueType;
                    break;
                case  19:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  20: // Microsoft.UI.Xaml.Controls.TabViewItem
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ListViewItem"));
                    userType.Activator = Activate_20_TabViewItem;
                    userType.StaticInitializer = StaticInitializer_20_TabViewItem;
                    userType.AddMemberName("Header");
                    userType.AddMemberName("HeaderTemplate");
                    userType.AddMemberName("IconSource");
                    userType.AddMemberName("IsClosable");
                    userType.AddMemberName("TabViewTemplateSettings");
                    break;
                case  21:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  22:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  23:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  24:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  25: // Microsoft.UI.Xaml.Controls.TabViewItemTemplateSettings
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userType.StaticInitializer = StaticInitializer_25_TabViewItemTemplateSettings;
                    userType.SetIsReturnTypeStub();
                    break;
                case  26:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  27: // Microsoft.UI.Xaml.Thickness
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));
                    userType.StaticInitializer = StaticInitializer_27_Thickness;
                    userType.AddMemberName("Left");
                    userType.AddMemberName("Top");
                    userType.AddMemberName("Right");
                    userType.AddMemberName("Bottom");
                    break;
                case  28: // Microsoft.UI.Xaml.Controls.ItemsView
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userType.Activator = Activate_28_ItemsView;
                    userType.StaticInitializer = StaticInitializer_28_ItemsView;
                    userType.AddMemberName("SelectionMode");
                    userType.AddMemberName("IsItemInvokedEnabled");
                    userType.AddMemberName("Layout");
                    userType.AddMemberName("ItemTemplate");
                    userType.AddMemberName("CurrentItemIndex");
                    userType.AddMemberName("ItemTransitionProvider");
                    userType.AddMemberName("ItemsSource");
                    userType.AddMemberName("ScrollView");
                    userType.AddMemberName("SelectedItem");
                    userType.AddMemberName("SelectedItems");
                    userType.AddMemberName("VerticalScrollController");
                    break;
                case  29:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  30: // Microsoft.UI.Xaml.Controls.ItemsViewSelectionMode
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_30_ItemsViewSelectionMode;
                    userType.AddEnumValue("None", global::Microsoft.UI.Xaml.Controls.ItemsViewSelectionMode.None);
                    userType.AddEnumValue("Single", global::Microsoft.UI.Xaml.Controls.ItemsViewSelectionMode.Single);
                    userType.AddEnumValue("Multiple", global::Microsoft.UI.Xaml.Controls.ItemsViewSelectionMode.Multiple);
                    userType.AddEnumValue("Extended", global::Microsoft.UI.Xaml.Controls.ItemsViewSelectionMode.Extended);
                    break;
                case  31: // System.Enum
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));
                    userType.StaticInitializer = StaticInitializer_31_Enum;
                    break;
                case  32: // Microsoft.UI.Xaml.Controls.Layout
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userType.StaticInitializer = StaticInitializer_32_Layout;
                    userType.AddMemberName("IndexBasedLayoutOrientation");
                    break;
                case  33:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  34: // Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.StaticInitializer = StaticInitializer_34_ItemCollectionTransitionProvider;
                    userType.SetIsReturnTypeStub();
                    break;
                case  35: // Microsoft.UI.Xaml.Controls.ScrollView
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userType.Activator = Activate_35_ScrollView;
                    userType.StaticInitializer = StaticInitializer_35_ScrollView;
                    userType.SetContentPropertyName("Microsoft.UI.Xaml.Controls.ScrollView.Content");
                    userType.AddMemberName("Content");
                    userType.AddMemberName("HorizontalScrollBarVisibility");
                    userType.AddMemberName("VerticalScrollBarVisibility");
                    userType.AddMemberName("HorizontalScrollMode");
                    userType.AddMemberName("VerticalScrollMode");
                    userType.AddMemberName("ComputedHorizontalScrollBarVisibility");
                    userType.AddMemberName("ComputedHorizontalScrollMode");
                    userType.AddMemberName("ComputedVerticalScrollBarVisibility");
                    userType.AddMemberName("ComputedVerticalScrollMode");
                    userType.AddMemberName("ContentOrientation");
                    userType.AddMemberName("CurrentAnchor");
                    userType.AddMemberName("ExpressionAnimationSources");
                    userType.AddMemberName("ExtentHeight");
                    userType.AddMemberName("ExtentWidth");
                    userType.AddMemberName("HorizontalAnchorRatio");
                    userType.AddMemberName("HorizontalOffset");
                    userType.AddMemberName("HorizontalScrollChainMode");
                    userType.AddMemberName("HorizontalScrollRailMode");
                    userType.AddMemberName("IgnoredInputKinds");
                    userType.AddMemberName("MaxZoomFactor");
                    userType.AddMemberName("MinZoomFactor");
                    userType.AddMemberName("ScrollPresenter");
                    userType.AddMemberName("ScrollableHeight");
                    userType.AddMemberName("ScrollableWidth");
                    userType.AddMemberName("State");
                    userType.AddMemberName("VerticalAnchorRatio");
                    userType.AddMemberName("VerticalOffset");
                    userType.AddMemberName("VerticalScrollChainMode");
                    userType.AddMemberName("VerticalScrollRailMode");
                    userType.AddMemberName("ViewportHeight");
                    userType.AddMemberName("ViewportWidth");
                    userType.AddMemberName("ZoomChainMode");
                    userType.AddMemberName("ZoomFactor");
                    userType.AddMemberName("ZoomMode");
                    break;
                case  36:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  37: // System.Collections.Generic.IReadOnlyList`1<Object>
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, null);
                    userType.StaticInitializer = StaticInitializer_37_IReadOnlyList;
                    userType.SetIsReturnTypeStub();
                    break;
                case  38: // Microsoft.UI.Xaml.Controls.Primitives.IScrollController
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, null);
                    userType.StaticInitializer = StaticInitializer_38_IScrollController;
                    userType.SetIsReturnTypeStub();
                    break;
                case  39: // Microsoft.UI.Xaml.Controls.AnnotatedScrollBar
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userType.Activator = Activate_39_AnnotatedScrollBar;
                    userType.StaticInitializer = StaticInitializer_39_AnnotatedScrollBar;
                    userType.AddMemberName("DetailLabelTemplate");
                    userType.AddMemberName("LabelTemplate");
                    userType.AddMemberName("Labels");
                    userType.AddMemberName("ScrollController");
                    userType.AddMemberName("SmallChange");
                    break;
                case  40: // System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.AnnotatedScrollBarLabel>
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, null);
                    userType.StaticInitializer = StaticInitializer_40_IList;
                    userType.CollectionAdd = VectorAdd_40_IList;
                    userType.SetIsReturnTypeStub();
                    break;
                case  41: // Microsoft.UI.Xaml.Controls.AnnotatedScrollBarLabel
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.StaticInitializer = StaticInitializer_41_AnnotatedScrollBarLabel;
                    userType.AddMemberName("Content");
                    userType.AddMemberName("ScrollOffset");
                    break;
                case  42: // Microsoft.UI.Xaml.Controls.UniformGridLayout
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.VirtualizingLayout"));
                    userType.Activator = Activate_42_UniformGridLayout;
                    userType.StaticInitializer = StaticInitializer_42_UniformGridLayout;
                    userType.AddMemberName("MinItemWidth");
                    userType.AddMemberName("MinItemHeight");
                    userType.AddMemberName("MinColumnSpacing");
                    userType.AddMemberName("MinRowSpacing");
                    userType.AddMemberName("ItemsStretch");
                    userType.AddMemberName("ItemsJustification");
                    userType.AddMemberName("MaximumRowsOrColumns");
                    userType.AddMemberName("Orientation");
                    break;
                case  43: // Microsoft.UI.Xaml.Controls.VirtualizingLayout
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Layout"));
                    userType.Activator = Activate_43_VirtualizingLayout;
                    userType.StaticInitializer = StaticInitializer_43_VirtualizingLayout;
                    break;
                case  44: // Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_44_UniformGridLayoutItemsStretch;
                    userType.AddEnumValue("None", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch.None);
                    userType.AddEnumValue("Fill", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch.Fill);
                    userType.AddEnumValue("Uniform", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch.Uniform);
                    break;
                case  45: // Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_45_UniformGridLayoutItemsJustification;
                    userType.AddEnumValue("Start", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.Start);
                    userType.AddEnumValue("Center", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.Center);
                    userType.AddEnumValue("End", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.End);
                    userType.AddEnumValue("SpaceAround", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.SpaceAround);
                    userType.AddEnumValue("SpaceBetween", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.SpaceBetween);
                    userType.AddEnumValue("SpaceEvenly", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.SpaceEvenly);
                    break;
                case  46:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  47: // Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_47_IndexBasedLayoutOrientation;
                    userType.AddEnumValue("None", global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation.None);
                    userType.AddEnumValue("TopToBottom", global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation.TopToBottom);
                    userType.AddEnumValue("LeftToRight", global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation.LeftToRight);
                    break;
                case  48: // Microsoft.UI.Xaml.Controls.ItemContainer
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userType.Activator = Activate_48_ItemContainer;
                    userType.StaticInitializer = StaticInitializer_48_ItemContainer;
                    userType.SetContentPropertyName("Microsoft.UI.Xaml.Controls.ItemContainer.Child");
                    userType.AddMemberName("Child");
                    userType.AddMemberName("IsSelected");
                    break;
                case  49: // SyreTo.Winui3.Controls.FlatGalleryView
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType.Activator = Activate_49_FlatGalleryView;
                    userType.StaticInitializer = StaticInitializer_49_FlatGalleryView;
                    userType.AddMemberName("TileSize");
                    userType.SetIsLocalType();
                    break;
                case  50:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  51: // SyreTo.Winui3.Controls.GalleryToolbar
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType.Activator = Activate_51_GalleryToolbar;
                    userType.StaticInitializer = StaticInitializer_51_GalleryToolbar;
                    userType.AddMemberName("SelectedGrouping");
                    userType.AddMemberName("SelectedSort");
                    userType.AddMemberName("SearchText");
                    userType.AddMemberName("IsGridView");
                    userType.AddMemberName("IsFiltered");
                    userType.SetIsLocalType();
                    break;
                case  52:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  53: // SyreTo.Winui3.Controls.PieChartControl
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType.Activator = Activate_53_PieChartControl;
                    userType.StaticInitializer = StaticInitializer_53_PieChartControl;
                    userType.AddMemberName("ItemsSource");
                    userType.SetIsLocalType();
                    break;
                case  54: // System.Collections.IEnumerable
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, null);
                    userType.StaticInitializer = StaticInitializer_54_IEnumerable;
                    userType.SetIsReturnTypeStub();
                    break;
                case  55: // Microsoft.UI.Xaml.Controls.ItemsRepeater
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.FrameworkElement"));
                    userType.Activator = Activate_55_ItemsRepeater;
                    userType.StaticInitializer = StaticInitializer_55_ItemsRepeater;
                    userType.SetContentPropertyName("Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemTemplate");
                    userType.AddMemberName("ItemTemplate");
                    userType.AddMemberName("Layout");
                    userType.AddMemberName("Background");
                    userType.AddMemberName("HorizontalCacheLength");
                    userType.AddMemberName("ItemTransitionProvider");
                    userType.AddMemberName("ItemsSource");
                    userType.AddMemberName("ItemsSourceView");
                    userType.AddMemberName("VerticalCacheLength");
                    break;
                case  56:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  57:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  58: // Microsoft.UI.Xaml.Controls.ItemsSourceView
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.StaticInitializer = StaticInitializer_58_ItemsSourceView;
                    userType.SetIsReturnTypeStub();
                    break;
                case  59: // Microsoft.UI.Xaml.Controls.StackLayout
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.VirtualizingLayout"));
                    userType.Activator = Activate_59_StackLayout;
                    userType.StaticInitializer = StaticInitializer_59_StackLayout;
                    userType.AddMemberName("Orientation");
                    userType.AddMemberName("Spacing");
                    break;
                case  60: // SyreTo.Winui3.Controls.ThumbnailCarouselControl
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType.Activator = Activate_60_ThumbnailCarouselControl;
                    userType.StaticInitializer = StaticInitializer_60_ThumbnailCarouselControl;
                    userType.AddMemberName("CurrentImage");
                    userType.AddMemberName("DatabaseService");
                    userType.AddMemberName("SearchService");
                    userType.AddMemberName("NavigationContext");
                    userType.SetIsLocalType();
                    break;
                case  61: // Core.Models.ImageModel
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.StaticInitializer = StaticInitializer_61_ImageModel;
                    userType.SetIsReturnTypeStub();
                    break;
                case  62: // Core.Database.DatabaseService
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.StaticInitializer = StaticInitializer_62_DatabaseService;
                    userType.SetIsReturnTypeStub();
                    break;
                case  63: // Core.Search.ISearchService
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, null);
                    userType.StaticInitializer = StaticInitializer_63_ISearchService;
                    userType.SetIsReturnTypeStub();
                    break;
                case  64: // SyreTo.Winui3.LiveGalleryManager/GalleryNavigationContext
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.StaticInitializer = StaticInitializer_64_GalleryNavigationContext;
                    userType.SetIsReturnTypeStub();
                    userType.SetIsLocalType();
                    break;
                case  65: // WinUIEx.WindowEx
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                    userType.Activator = Activate_65_WindowEx;
                    userType.StaticInitializer = StaticInitializer_65_WindowEx;
                    userType.SetContentPropertyName("WinUIEx.WindowEx.WindowContent");
                    userType.AddMemberName("WindowContent");
                    userType.AddMemberName("AppWindow");
                    userType.AddMemberName("TaskBarIcon");
                    userType.AddMemberName("Title");
                    userType.AddMemberName("PersistenceId");
                    userType.AddMemberName("IsTitleBarVisible");
                    userType.AddMemberName("IsMinimizable");
                    userType.AddMemberName("IsMaximizable");
                    userType.AddMemberName("IsResizable");
                    userType.AddMemberName("IsVisibleInTray");
                    userType.AddMemberName("WindowState");
                    userType.AddMemberName("IsShownInSwitchers");
                    userType.AddMemberName("IsAlwaysOnTop");
                    userType.AddMemberName("Presenter");
                    userType.AddMemberName("PresenterKind");
                    userType.AddMemberName("Width");
                    userType.AddMemberName("Height");
                    userType.AddMemberName("MinWidth");
                    userType.AddMemberName("MinHeight");
                    userType.AddMemberName("MaxWidth");
                    userType.AddMemberName("MaxHeight");
                    userType.AddMemberName("Backdrop");
                    break;
                case  66:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  67: // Microsoft.UI.Windowing.AppWindow
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.StaticInitializer = StaticInitializer_67_AppWindow;
                    userType.SetIsReturnTypeStub();
                    break;
                case  68: // WinUIEx.Icon
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.StaticInitializer = StaticInitializer_68_Icon;
                    userType.CreateFromStringMethod = global::WinUIEx.Icon.FromFile;
                    userType.SetIsReturnTypeStub();
                    break;
                case  69: // WinUIEx.WindowState
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_69_WindowState;
                    userType.AddEnumValue("Normal", global::WinUIEx.WindowState.Normal);
                    userType.AddEnumValue("Minimized", global::WinUIEx.WindowState.Minimized);
                    userType.AddEnumValue("Maximized", global::WinUIEx.WindowState.Maximized);
                    break;
                case  70: // Microsoft.UI.Windowing.AppWindowPresenter
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.StaticInitializer = StaticInitializer_70_AppWindowPresenter;
                    userType.SetIsReturnTypeStub();
                    break;
                case  71: // Microsoft.UI.Windowing.AppWindowPresenterKind
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_71_AppWindowPresenterKind;
                    userType.AddEnumValue("Default", global::Microsoft.UI.Windowing.AppWindowPresenterKind.Default);
                    userType.AddEnumValue("CompactOverlay", global::Microsoft.UI.Windowing.AppWindowPresenterKind.CompactOverlay);
                    userType.AddEnumValue("FullScreen", global::Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen);
                    userType.AddEnumValue("Overlapped", global::Microsoft.UI.Windowing.AppWindowPresenterKind.Overlapped);
                    break;
                case  72: // WinUIEx.SystemBackdrop
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.StaticInitializer = StaticInitializer_72_SystemBackdrop;
                    userType.SetIsReturnTypeStub();
                    break;
                case  73: // Microsoft.UI.Xaml.Media.MicaBackdrop
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Media.SystemBackdrop"));
                    userType.Activator = Activate_73_MicaBackdrop;
                    userType.StaticInitializer = StaticInitializer_73_MicaBackdrop;
                    userType.AddMemberName("Kind");
                    break;
                case  74:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  75: // Microsoft.UI.Composition.SystemBackdrops.MicaKind
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_75_MicaKind;
                    userType.AddEnumValue("Base", global::Microsoft.UI.Composition.SystemBackdrops.MicaKind.Base);
                    userType.AddEnumValue("BaseAlt", global::Microsoft.UI.Composition.SystemBackdrops.MicaKind.BaseAlt);
                    break;
                case  76: // SyreTo.Winui3.Views.MainWindow
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("WinUIEx.WindowEx"));
                    userType.Activator = Activate_76_MainWindow;
                    userType.StaticInitializer = StaticInitializer_76_MainWindow;
                    userType.SetContentPropertyName("WinUIEx.WindowEx.WindowContent");
                    userType.SetIsLocalType();
                    break;
                case  77: // SyreTo.Winui3.Controls.FlatPhotoGallery
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userType.Activator = Activate_77_FlatPhotoGallery;
                    userType.StaticInitializer = StaticInitializer_77_FlatPhotoGallery;
                    userType.AddMemberName("ItemsSource");
                    userType.AddMemberName("TopSpacerHeight");
                    userType.AddMemberName("BottomSpacerHeight");
                    userType.AddMemberName("ItemTemplate");
                    userType.AddMemberName("TileSize");
                    userType.SetIsLocalType();
                    break;
                case  78: // System.Collections.Generic.IList`1<SyreTo.Winui3.Services.Group>
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, null);
                    userType.StaticInitializer = StaticInitializer_78_IList;
                    userType.SetIsReturnTypeStub();
                    break;
                case  79: // Microsoft.UI.Xaml.Controls.ScrollingScrollBarVisibility
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_79_ScrollingScrollBarVisibility;
                    userType.AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.ScrollingScrollBarVisibility.Auto);
                    userType.AddEnumValue("Visible", global::Microsoft.UI.Xaml.Controls.ScrollingScrollBarVisibility.Visible);
                    userType.AddEnumValue("Hidden", global::Microsoft.UI.Xaml.Controls.ScrollingScrollBarVisibility.Hidden);
                    break;
                case  80: // Microsoft.UI.Xaml.Controls.ScrollingScrollMode
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_80_ScrollingScrollMode;
                    userType.AddEnumValue("Enabled", global::Microsoft.UI.Xaml.Controls.ScrollingScrollMode.Enabled);
                    userType.AddEnumValue("Disabled", global::Microsoft.UI.Xaml.Controls.ScrollingScrollMode.Disabled);
                    userType.AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.ScrollingScrollMode.Auto);
                    break;
                case  81:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  82: // Microsoft.UI.Xaml.Controls.ScrollingContentOrientation
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_82_ScrollingContentOrientation;
                    userType.AddEnumValue("Vertical", global::Microsoft.UI.Xaml.Controls.ScrollingContentOrientation.Vertical);
                    userType.AddEnumValue("Horizontal", global::Microsoft.UI.Xaml.Controls.ScrollingContentOrientation.Horizontal);
                    userType.AddEnumValue("None", global::Microsoft.UI.Xaml.Controls.ScrollingContentOrientation.None);
                    userType.AddEnumValue("Both", global::Microsoft.UI.Xaml.Controls.ScrollingContentOrientation.Both);
                    break;
                case  83: // Microsoft.UI.Composition.CompositionPropertySet
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Composition.CompositionObject"));
                    userType.StaticInitializer = StaticInitializer_83_CompositionPropertySet;
                    userType.SetIsReturnTypeStub();
                    break;
                case  84: // Microsoft.UI.Composition.CompositionObject
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.StaticInitializer = StaticInitializer_84_CompositionObject;
                    break;
                case  85: // Microsoft.UI.Xaml.Controls.ScrollingChainMode
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_85_ScrollingChainMode;
                    userType.AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.ScrollingChainMode.Auto);
                    userType.AddEnumValue("Always", global::Microsoft.UI.Xaml.Controls.ScrollingChainMode.Always);
                    userType.AddEnumValue("Never", global::Microsoft.UI.Xaml.Controls.ScrollingChainMode.Never);
                    break;
                case  86: // Microsoft.UI.Xaml.Controls.ScrollingRailMode
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_86_ScrollingRailMode;
                    userType.AddEnumValue("Enabled", global::Microsoft.UI.Xaml.Controls.ScrollingRailMode.Enabled);
                    userType.AddEnumValue("Disabled", global::Microsoft.UI.Xaml.Controls.ScrollingRailMode.Disabled);
                    break;
                case  87: // Microsoft.UI.Xaml.Controls.ScrollingInputKinds
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_87_ScrollingInputKinds;
                    userType.AddEnumValue("None", global::Microsoft.UI.Xaml.Controls.ScrollingInputKinds.None);
                    userType.AddEnumValue("Touch", global::Microsoft.UI.Xaml.Controls.ScrollingInputKinds.Touch);
                    userType.AddEnumValue("Pen", global::Microsoft.UI.Xaml.Controls.ScrollingInputKinds.Pen);
                    userType.AddEnumValue("MouseWheel", global::Microsoft.UI.Xaml.Controls.ScrollingInputKinds.MouseWheel);
                    userType.AddEnumValue("Keyboard", global::Microsoft.UI.Xaml.Controls.ScrollingInputKinds.Keyboard);
                    userType.AddEnumValue("Gamepad", global::Microsoft.UI.Xaml.Controls.ScrollingInputKinds.Gamepad);
                    userType.AddEnumValue("All", global::Microsoft.UI.Xaml.Controls.ScrollingInputKinds.All);
                    break;
                case  88: // Microsoft.UI.Xaml.Controls.Primitives.ScrollPresenter
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.FrameworkElement"));
                    userType.StaticInitializer = StaticInitializer_88_ScrollPresenter;
                    userType.SetContentPropertyName("Microsoft.UI.Xaml.Controls.Primitives.ScrollPresenter.Content");
                    userType.AddMemberName("Content");
                    userType.SetIsReturnTypeStub();
                    break;
                case  89: // Microsoft.UI.Xaml.Controls.ScrollingInteractionState
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_89_ScrollingInteractionState;
                    userType.AddEnumValue("Idle", global::Microsoft.UI.Xaml.Controls.ScrollingInteractionState.Idle);
                    userType.AddEnumValue("Interaction", global::Microsoft.UI.Xaml.Controls.ScrollingInteractionState.Interaction);
                    userType.AddEnumValue("Inertia", global::Microsoft.UI.Xaml.Controls.ScrollingInteractionState.Inertia);
                    userType.AddEnumValue("Animation", global::Microsoft.UI.Xaml.Controls.ScrollingInteractionState.Animation);
                    break;
                case  90:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  91: // Microsoft.UI.Xaml.Controls.ScrollingZoomMode
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_91_ScrollingZoomMode;
                    userType.AddEnumValue("Enabled", global::Microsoft.UI.Xaml.Controls.ScrollingZoomMode.Enabled);
                    userType.AddEnumValue("Disabled", global::Microsoft.UI.Xaml.Controls.ScrollingZoomMode.Disabled);
                    break;
                case  92: // SyreTo.Winui3.Views.AboutPage
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userType.Activator = Activate_92_AboutPage;
                    userType.StaticInitializer = StaticInitializer_92_AboutPage;
                    userType.AddMemberName("ViewModel");
                    userType.SetIsLocalType();
                    break;
                case  93:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  94: // SyreTo.Winui3.ViewModels.AboutViewModel
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableRecipient"));
                    userType.StaticInitializer = StaticInitializer_94_AboutViewModel;
                    userType.SetIsReturnTypeStub();
                    userType.SetIsLocalType();
                    break;
                case  95: // CommunityToolkit.Mvvm.ComponentModel.ObservableRecipient
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userType.StaticInitializer = StaticInitializer_95_ObservableRecipient;
                    break;
                case  96: // CommunityToolkit.Mvvm.ComponentModel.ObservableObject
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.StaticInitializer = StaticInitializer_96_ObservableObject;
                    break;
                case  97:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  98:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  99: // Microsoft.UI.Xaml.Controls.InfoBar
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userType.Activator = Activate_99_InfoBar;
                    userType.StaticInitializer = StaticInitializer_99_InfoBar;
                    userType.SetContentPropertyName("Microsoft.UI.Xaml.Controls.InfoBar.Content");
                    userType.AddMemberName("Content");
                    userType.AddMemberName("IsOpen");
                    userType.AddMemberName("IsClosable");
                    userType.AddMemberName("Severity");
                    userType.AddMemberName("ActionButton");
                    userType.AddMemberName("CloseButtonCommand");
                    userType.AddMemberName("CloseButtonCommandParameter");
                    userType.AddMemberName("CloseButtonStyle");
                    userType.AddMemberName("ContentTemplate");
                    userType.AddMemberName("IconSource");
                    userType.AddMemberName("IsIconVisible");
                    userType.AddMemberName("Message");
                    userType.AddMemberName("TemplateSettings");
                    userType.AddMemberName("Title");
                    break;
                case  100: // Microsoft.UI.Xaml.Controls.InfoBarSeverity
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_100_InfoBarSeverity;
                    userType.AddEnumValue("Informational", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Informational);
                    userType.AddEnumValue("Success", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success);
                    userType.AddEnumValue("Warning", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning);
                    userType.AddEnumValue("Error", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error);
                    break;
                case  101:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  102: // System.Windows.Input.ICommand
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, null);
                    userType.StaticInitializer = StaticInitializer_102_ICommand;
                    userType.SetIsReturnTypeStub();
                    break;
                case  103:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  104: // Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userType.StaticInitializer = StaticInitializer_104_InfoBarTemplateSettings;
                    userType.SetIsReturnTypeStub();
                    break;
                case  105: // SyreTo.Winui3.Views.GalleryV2Page
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userType.Activator = Activate_105_GalleryV2Page;
                    userType.StaticInitializer = StaticInitializer_105_GalleryV2Page;
                    userType.AddMemberName("ViewModel");
                    userType.SetIsLocalType();
                    break;
                case  106: // SyreTo.Winui3.ViewModels.GalleryV2ViewModel
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userType.StaticInitializer = StaticInitializer_106_GalleryV2ViewModel;
                    userType.SetIsReturnTypeStub();
                    userType.SetIsLocalType();
                    break;
                case  107: // SyreTo.Winui3.Views.InitialSetupPage
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userType.Activator = Activate_107_InitialSetupPage;
                    userType.StaticInitializer = StaticInitializer_107_InitialSetupPage;
                    userType.AddMemberName("ViewModel");
                    userType.SetIsLocalType();
                    break;
                case  108: // SyreTo.Winui3.ViewModels.InitialSetupViewModel
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableRecipient"));
                    userType.StaticInitializer = StaticInitializer_108_InitialSetupViewModel;
                    userType.SetIsReturnTypeStub();
                    userType.SetIsLocalType();
                    break;
                case  109: // SyreTo.Winui3.Controls.HandCursorButton
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Button"));
                    userType.Activator = Activate_109_HandCursorButton;
                    userType.StaticInitializer = StaticInitializer_109_HandCursorButton;
                    userType.SetIsLocalType();
                    break;
                case  110: // SyreTo.Winui3.Views.MainPage
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userType.Activator = Activate_110_MainPage;
                    userType.StaticInitializer = StaticInitializer_110_MainPage;
                    userType.AddMemberName("ViewModel");
                    userType.AddMemberName("ShellViewModel");
                    userType.SetIsLocalType();
                    break;
                case  111: // SyreTo.Winui3.ViewModels.MainViewModel
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableRecipient"));
                    userType.StaticInitializer = StaticInitializer_111_MainViewModel;
                    userType.SetIsReturnTypeStub();
                    userType.SetIsLocalType();
                    break;
                case  112: // SyreTo.Winui3.ViewModels.ShellViewModel
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableRecipient"));
                    userType.StaticInitializer = StaticInitializer_112_ShellViewModel;
                    userType.SetIsReturnTypeStub();
                    userType.SetIsLocalType();
                    break;
                case  113: // SyreTo.Winui3.Converters.CountToVisibilityConverter
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.Activator = Activate_113_CountToVisibilityConverter;
                    userType.StaticInitializer = StaticInitializer_113_CountToVisibilityConverter;
                    userType.SetIsLocalType();
                    break;
                case  114: // Microsoft.UI.Xaml.Controls.ProgressBar
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Primitives.RangeBase"));
                    userType.Activator = Activate_114_ProgressBar;
                    userType.StaticInitializer = StaticInitializer_114_ProgressBar;
                    userType.AddMemberName("IsIndeterminate");
                    userType.AddMemberName("ShowError");
                    userType.AddMemberName("ShowPaused");
                    userType.AddMemberName("TemplateSettings");
                    break;
                case  115:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  116: // Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userType.StaticInitializer = StaticInitializer_116_ProgressBarTemplateSettings;
                    userType.SetIsReturnTypeStub();
                    break;
                case  117: // Microsoft.UI.Xaml.Controls.ProgressRing
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userType.Activator = Activate_117_ProgressRing;
                    userType.StaticInitializer = StaticInitializer_117_ProgressRing;
                    userType.AddMemberName("IsActive");
                    userType.AddMemberName("IsIndeterminate");
                    userType.AddMemberName("Maximum");
                    userType.AddMemberName("Minimum");
                    userType.AddMemberName("TemplateSettings");
                    userType.AddMemberName("Value");
                    break;
                case  118: // Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userType.StaticInitializer = StaticInitializer_118_ProgressRingTemplateSettings;
                    userType.SetIsReturnTypeStub();
                    break;
                case  119: // SyreTo.Winui3.Views.MediaFoldersPage
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userType.Activator = Activate_119_MediaFoldersPage;
                    userType.StaticInitializer = StaticInitializer_119_MediaFoldersPage;
                    userType.AddMemberName("ViewModel");
                    userType.SetIsLocalType();
                    break;
                case  120: // SyreTo.Winui3.ViewModels.MediaFoldersViewModel
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableRecipient"));
                    userType.StaticInitializer = StaticInitializer_120_MediaFoldersViewModel;
                    userType.SetIsReturnTypeStub();
                    userType.SetIsLocalType();
                    break;
                case  121: // Microsoft.UI.Xaml.Controls.BreadcrumbBar
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userType.Activator = Activate_121_BreadcrumbBar;
                    userType.StaticInitializer = StaticInitializer_121_BreadcrumbBar;
                    userType.AddMemberName("ItemsSource");
                    userType.AddMemberName("ItemTemplate");
                    break;
                case  122: // SyreTo.Winui3.Views.PeopleMergePage
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userType.Activator = Activate_122_PeopleMergePage;
                    userType.StaticInitializer = StaticInitializer_122_PeopleMergePage;
                    userType.AddMemberName("ViewModel");
                    userType.SetIsLocalType();
                    break;
                case  123: // SyreTo.Winui3.ViewModels.PeopleMergeViewModel
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userType.StaticInitializer = StaticInitializer_123_PeopleMergeViewModel;
                    userType.SetIsReturnTypeStub();
                    userType.SetIsLocalType();
                    break;
                case  124: // Microsoft.UI.Xaml.Controls.Expander
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                    userType.Activator = Activate_124_Expander;
                    userType.StaticInitializer = StaticInitializer_124_Expander;
                    userType.AddMemberName("IsExpanded");
                    userType.AddMemberName("Header");
                    userType.AddMemberName("ExpandDirection");
                    userType.AddMemberName("HeaderTemplate");
                    userType.AddMemberName("HeaderTemplateSelector");
                    userType.AddMemberName("TemplateSettings");
                    break;
                case  125: // Microsoft.UI.Xaml.Controls.ExpandDirection
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_125_ExpandDirection;
                    userType.AddEnumValue("Down", global::Microsoft.UI.Xaml.Controls.ExpandDirection.Down);
                    userType.AddEnumValue("Up", global::Microsoft.UI.Xaml.Controls.ExpandDirection.Up);
                    break;
                case  126:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  127: // Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userType.StaticInitializer = StaticInitializer_127_ExpanderTemplateSettings;
                    userType.SetIsReturnTypeStub();
                    break;
                case  128: // SyreTo.Winui3.Views.PeoplePage
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userType.Activator = Activate_128_PeoplePage;
                    userType.StaticInitializer = StaticInitializer_128_PeoplePage;
                    userType.AddMemberName("ViewModel");
                    userType.SetIsLocalType();
                    break;
                case  129: // SyreTo.Winui3.ViewModels.PeopleViewModel
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userType.StaticInitializer = StaticInitializer_129_PeopleViewModel;
                    userType.SetIsReturnTypeStub();
                    userType.SetIsLocalType();
                    break;
                case  130: // SyreTo.Winui3.Views.PersonDetailsPage
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userType.Activator = Activate_130_PersonDetailsPage;
                    userType.StaticInitializer = StaticInitializer_130_PersonDetailsPage;
                    userType.AddMemberName("ViewModel");
                    userType.SetIsLocalType();
                    break;
                case  131: // SyreTo.Winui3.ViewModels.PersonDetailsViewModel
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userType.StaticInitializer = StaticInitializer_131_PersonDetailsViewModel;
                    userType.SetIsReturnTypeStub();
                    userType.SetIsLocalType();
                    break;
                case  132: // CommunityToolkit.WinUI.Controls.GridSplitter
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("CommunityToolkit.WinUI.Controls.SizerBase"));
                    userType.Activator = Activate_132_GridSplitter;
                    userType.StaticInitializer = StaticInitializer_132_GridSplitter;
                    userType.AddMemberName("ResizeBehavior");
                    userType.AddMemberName("ResizeDirection");
                    userType.AddMemberName("ParentLevel");
                    break;
                case  133: // CommunityToolkit.WinUI.Controls.SizerBase
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userType.StaticInitializer = StaticInitializer_133_SizerBase;
                    userType.AddMemberName("Cursor");
                    userType.AddMemberName("DragIncrement");
                    userType.AddMemberName("KeyboardIncrement");
                    userType.AddMemberName("Orientation");
                    userType.AddMemberName("IsThumbVisible");
                    break;
                case  134: // CommunityToolkit.WinUI.Controls.GridSplitter+GridResizeBehavior
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_134_GridResizeBehavior;
                    userType.AddEnumValue("BasedOnAlignment", global::CommunityToolkit.WinUI.Controls.GridSplitter.GridResizeBehavior.BasedOnAlignment);
                    userType.AddEnumValue("CurrentAndNext", global::CommunityToolkit.WinUI.Controls.GridSplitter.GridResizeBehavior.CurrentAndNext);
                    userType.AddEnumValue("PreviousAndCurrent", global::CommunityToolkit.WinUI.Controls.GridSplitter.GridResizeBehavior.PreviousAndCurrent);
                    userType.AddEnumValue("PreviousAndNext", global::CommunityToolkit.WinUI.Controls.GridSplitter.GridResizeBehavior.PreviousAndNext);
                    break;
                case  135: // CommunityToolkit.WinUI.Controls.GridSplitter+GridResizeDirection
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_135_GridResizeDirection;
                    userType.AddEnumValue("Auto", global::CommunityToolkit.WinUI.Controls.GridSplitter.GridResizeDirection.Auto);
                    userType.AddEnumValue("Columns", global::CommunityToolkit.WinUI.Controls.GridSplitter.GridResizeDirection.Columns);
                    userType.AddEnumValue("Rows", global::CommunityToolkit.WinUI.Controls.GridSplitter.GridResizeDirection.Rows);
                    break;
                case  136: // Microsoft.UI.Input.InputSystemCursorShape
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_136_InputSystemCursorShape;
                    userType.AddEnumValue("Arrow", global::Microsoft.UI.Input.InputSystemCursorShape.Arrow);
                    userType.AddEnumValue("Cross", global::Microsoft.UI.Input.InputSystemCursorShape.Cross);
                    userType.AddEnumValue("Hand", global::Microsoft.UI.Input.InputSystemCursorShape.Hand);
                    userType.AddEnumValue("Help", global::Microsoft.UI.Input.InputSystemCursorShape.Help);
                    userType.AddEnumValue("IBeam", global::Microsoft.UI.Input.InputSystemCursorShape.IBeam);
                    userType.AddEnumValue("SizeAll", global::Microsoft.UI.Input.InputSystemCursorShape.SizeAll);
                    userType.AddEnumValue("SizeNortheastSouthwest", global::Microsoft.UI.Input.InputSystemCursorShape.SizeNortheastSouthwest);
                    userType.AddEnumValue("SizeNorthSouth", global::Microsoft.UI.Input.InputSystemCursorShape.SizeNorthSouth);
                    userType.AddEnumValue("SizeNorthwestSoutheast", global::Microsoft.UI.Input.InputSystemCursorShape.SizeNorthwestSoutheast);
                    userType.AddEnumValue("SizeWestEast", global::Microsoft.UI.Input.InputSystemCursorShape.SizeWestEast);
                    userType.AddEnumValue("UniversalNo", global::Microsoft.UI.Input.InputSystemCursorShape.UniversalNo);
                    userType.AddEnumValue("UpArrow", global::Microsoft.UI.Input.InputSystemCursorShape.UpArrow);
                    userType.AddEnumValue("Wait", global::Microsoft.UI.Input.InputSystemCursorShape.Wait);
                    userType.AddEnumValue("Pin", global::Microsoft.UI.Input.InputSystemCursorShape.Pin);
                    userType.AddEnumValue("Person", global::Microsoft.UI.Input.InputSystemCursorShape.Person);
                    userType.AddEnumValue("AppStarting", global::Microsoft.UI.Input.InputSystemCursorShape.AppStarting);
                    break;
                case  137: // SyreTo.Winui3.Views.PhotoDetailsPage
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userType.Activator = Activate_137_PhotoDetailsPage;
                    userType.StaticInitializer = StaticInitializer_137_PhotoDetailsPage;
                    userType.AddMemberName("PrimaryImage");
                    userType.AddMemberName("CurrentImage");
                    userType.AddMemberName("LiveGalleryManager");
                    userType.AddMemberName("ViewModel");
                    userType.AddMemberName("BreadcrumbItems");
                    userType.SetIsLocalType();
                    break;
                case  138: // SyreTo.Winui3.ILiveGalleryManager
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, null);
                    userType.StaticInitializer = StaticInitializer_138_ILiveGalleryManager;
                    userType.SetIsReturnTypeStub();
                    break;
                case  139: // SyreTo.Winui3.ViewModels.PhotoDetailsViewModel
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userType.StaticInitializer = StaticInitializer_139_PhotoDetailsViewModel;
                    userType.SetIsReturnTypeStub();
                    userType.SetIsLocalType();
                    break;
                case  140: // System.Collections.ObjectModel.ObservableCollection`1<String>
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<String>"));
                    userType.StaticInitializer = StaticInitializer_140_ObservableCollection;
                    userType.CollectionAdd = VectorAdd_140_ObservableCollection;
                    userType.SetIsReturnTypeStub();
                    break;
                case  141: // System.Collections.ObjectModel.Collection`1<String>
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.Activator = Activate_141_Collection;
                    userType.StaticInitializer = StaticInitializer_141_Collection;
                    userType.CollectionAdd = VectorAdd_141_Collection;
                    break;
                case  142: // SyreTo.Winui3.Converters.ScaleValueConverter
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.Activator = Activate_142_ScaleValueConverter;
                    userType.StaticInitializer = StaticInitializer_142_ScaleValueConverter;
                    userType.SetIsLocalType();
                    break;
                case  143: // SyreTo.Winui3.Views.PhotoGalleryPage
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userType.Activator = Activate_143_PhotoGalleryPage;
                    userType.StaticInitializer = StaticInitializer_143_PhotoGalleryPage;
                    userType.AddMemberName("ViewModel");
                    userType.SetIsLocalType();
                    break;
                case  144: // SyreTo.Winui3.ViewModels.PhotoGalleryViewModel
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userType.StaticInitializer = StaticInitializer_144_PhotoGalleryViewModel;
                    userType.SetIsReturnTypeStub();
                    userType.SetIsLocalType();
                    break;
                case  145: // SyreTo.Winui3.AlternationIndexToBrushConverter
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.Activator = Activate_145_AlternationIndexToBrushConverter;
                    userType.StaticInitializer = StaticInitializer_145_AlternationIndexToBrushConverter;
                    userType.AddMemberName("EvenBrush");
                    userType.AddMemberName("OddBrush");
                    userType.SetIsLocalType();
                    break;
                case  146: // SyreTo.Winui3.Views.ProcessingProgressPage
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userType.Activator = Activate_146_ProcessingProgressPage;
                    userType.StaticInitializer = StaticInitializer_146_ProcessingProgressPage;
                    userType.AddMemberName("ViewModel");
                    userType.SetIsLocalType();
                    break;
                case  147: // SyreTo.Winui3.ViewModels.ProcessingProgressViewModel
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userType.StaticInitializer = StaticInitializer_147_ProcessingProgressViewModel;
                    userType.SetIsReturnTypeStub();
                    userType.SetIsLocalType();
                    break;
                case  148: // SyreTo.Winui3.Views.SettingsAppearancePage
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userType.Activator = Activate_148_SettingsAppearancePage;
                    userType.StaticInitializer = StaticInitializer_148_SettingsAppearancePage;
                    userType.AddMemberName("ViewModel");
                    userType.SetIsLocalType();
                    break;
                case  149: // SyreTo.Winui3.ViewModels.SettingsViewModel
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableRecipient"));
                    userType.StaticInitializer = StaticInitializer_149_SettingsViewModel;
                    userType.SetIsReturnTypeStub();
                    userType.SetIsLocalType();
                    break;
                case  150: // SyreTo.Winui3.Views.SettingsDebugPage
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userType.Activator = Activate_150_SettingsDebugPage;
                    userType.StaticInitializer = StaticInitializer_150_SettingsDebugPage;
                    userType.AddMemberName("ViewModel");
                    userType.SetIsLocalType();
                    break;
                case  151: // Microsoft.UI.Xaml.Controls.NumberBox
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userType.Activator = Activate_151_NumberBox;
                    userType.StaticInitializer = StaticInitializer_151_NumberBox;
                    userType.AddMemberName("Minimum");
                    userType.AddMemberName("Maximum");
                    userType.AddMemberName("SmallChange");
                    userType.AddMemberName("LargeChange");
                    userType.AddMemberName("AcceptsExpression");
                    userType.AddMemberName("SpinButtonPlacementMode");
                    userType.AddMemberName("Value");
                    userType.AddMemberName("Description");
                    userType.AddMemberName("Header");
                    userType.AddMemberName("HeaderTemplate");
                    userType.AddMemberName("IsWrapEnabled");
                    userType.AddMemberName("NumberFormatter");
                    userType.AddMemberName("PlaceholderText");
                    userType.AddMemberName("PreventKeyboardDisplayOnProgrammaticFocus");
                    userType.AddMemberName("SelectionFlyout");
                    userType.AddMemberName("SelectionHighlightColor");
                    userType.AddMemberName("Text");
                    userType.AddMemberName("TextReadingOrder");
                    userType.AddMemberName("ValidationMode");
                    break;
                case  152: // Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_152_NumberBoxSpinButtonPlacementMode;
                    userType.AddEnumValue("Hidden", global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Hidden);
                    userType.AddEnumValue("Compact", global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Compact);
                    userType.AddEnumValue("Inline", global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Inline);
                    break;
                case  153: // Windows.Globalization.NumberFormatting.INumberFormatter2
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, null);
                    userType.StaticInitializer = StaticInitializer_153_INumberFormatter2;
                    userType.SetIsReturnTypeStub();
                    break;
                case  154:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  155:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  156:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  157: // Microsoft.UI.Xaml.Controls.NumberBoxValidationMode
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_157_NumberBoxValidationMode;
                    userType.AddEnumValue("InvalidInputOverwritten", global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode.InvalidInputOverwritten);
                    userType.AddEnumValue("Disabled", global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode.Disabled);
                    break;
                case  158: // SyreTo.Winui3.Views.SettingsFacialRecognitionPage
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userType.Activator = Activate_158_SettingsFacialRecognitionPage;
                    userType.StaticInitializer = StaticInitializer_158_SettingsFacialRecognitionPage;
                    userType.AddMemberName("ViewModel");
                    userType.SetIsLocalType();
                    break;
                case  159: // SyreTo.Winui3.Views.SettingsLicencePage
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userType.Activator = Activate_159_SettingsLicencePage;
                    userType.StaticInitializer = StaticInitializer_159_SettingsLicencePage;
                    userType.AddMemberName("IsLoading");
                    userType.AddMemberName("IsLoaded");
                    userType.AddMemberName("LicenceType");
                    userType.AddMemberName("LicenceExpiry");
                    userType.AddMemberName("ImageLimitText");
                    userType.AddMemberName("SupportedFormatsText");
                    userType.AddMemberName("IsExpiredVisible");
                    userType.AddMemberName("LicenceTypeBadgeBrush");
                    userType.AddMemberName("InstallStatus");
                    userType.SetIsLocalType();
                    break;
                case  160: // SyreTo.Winui3.Views.SettingsLogsPage
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userType.Activator = Activate_160_SettingsLogsPage;
                    userType.StaticInitializer = StaticInitializer_160_SettingsLogsPage;
                    userType.AddMemberName("ViewModel");
                    userType.AddMemberName("LogDirectoryPath");
                    userType.AddMemberName("SelectedLogFilePath");
                    userType.AddMemberName("LoadStatusText");
                    userType.AddMemberName("IsLiveStreaming");
                    userType.AddMemberName("IsOutputPaused");
                    userType.AddMemberName("PauseButtonLabel");
                    userType.AddMemberName("CombinedLogText");
                    userType.AddMemberName("LatestFileLines");
                    userType.AddMemberName("LiveStreamLines");
                    userType.SetIsLocalType();
                    break;
                case  161: // SyreTo.Winui3.Converters.EnumToBooleanConverter
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.Activator = Activate_161_EnumToBooleanConverter;
                    userType.StaticInitializer = StaticInitializer_161_EnumToBooleanConverter;
                    userType.SetIsLocalType();
                    break;
                case  162: // SyreTo.Winui3.Converters.EnumToVisibilityConverter
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.Activator = Activate_162_EnumToVisibilityConverter;
                    userType.StaticInitializer = StaticInitializer_162_EnumToVisibilityConverter;
                    userType.SetIsLocalType();
                    break;
                case  163: // SyreTo.Winui3.Views.SettingsPage
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userType.Activator = Activate_163_SettingsPage;
                    userType.StaticInitializer = StaticInitializer_163_SettingsPage;
                    userType.AddMemberName("ViewModel");
                    userType.SetIsLocalType();
                    break;
                case  164: // SyreTo.Winui3.Views.SettingsProcessingPage
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userType.Activator = Activate_164_SettingsProcessingPage;
                    userType.StaticInitializer = StaticInitializer_164_SettingsProcessingPage;
                    userType.AddMemberName("ViewModel");
                    userType.SetIsLocalType();
                    break;
                case  165: // SyreTo.Winui3.Views.SettingsStartupPage
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userType.Activator = Activate_165_SettingsStartupPage;
                    userType.StaticInitializer = StaticInitializer_165_SettingsStartupPage;
                    userType.AddMemberName("ViewModel");
                    userType.SetIsLocalType();
                    break;
                case  166: // SyreTo.Winui3.Views.SettingsStoragePage
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userType.Activator = Activate_166_SettingsStoragePage;
                    userType.StaticInitializer = StaticInitializer_166_SettingsStoragePage;
                    userType.AddMemberName("ViewModel");
                    userType.SetIsLocalType();
                    break;
                case  167: // SyreTo.Winui3.Views.SetupCompletePage
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userType.Activator = Activate_167_SetupCompletePage;
                    userType.StaticInitializer = StaticInitializer_167_SetupCompletePage;
                    userType.AddMemberName("ViewModel");
                    userType.SetIsLocalType();
                    break;
                case  168: // SyreTo.Winui3.Views.SetupWelcomePage
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userType.Activator = Activate_168_SetupWelcomePage;
                    userType.StaticInitializer = StaticInitializer_168_SetupWelcomePage;
                    userType.AddMemberName("ViewModel");
                    userType.SetIsLocalType();
                    break;
                case  169: // Microsoft.UI.Xaml.Controls.NavigationView
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                    userType.Activator = Activate_169_NavigationView;
                    userType.StaticInitializer = StaticInitializer_169_NavigationView;
                    userType.AddMemberName("ExpandedModeThresholdWidth");
                    userType.AddMemberName("IsPaneOpen");
                    userType.AddMemberName("OpenPaneLength");
                    userType.AddMemberName("IsBackButtonVisible");
                    userType.AddMemberName("IsBackEnabled");
                    userType.AddMemberName("IsSettingsVisible");
                    userType.AddMemberName("SelectedItem");
                    userType.AddMemberName("MenuItems");
                    userType.AddMemberName("FooterMenuItems");
                    userType.AddMemberName("AlwaysShowHeader");
                    userType.AddMemberName("AutoSuggestBox");
                    userType.AddMemberName("CompactModeThresholdWidth");
                    userType.AddMemberName("CompactPaneLength");
                    userType.AddMemberName("ContentOverlay");
                    userType.AddMemberName("DisplayMode");
                    userType.AddMemberName("FooterMenuItemsSource");
                    userType.AddMemberName("Header");
                    userType.AddMemberName("HeaderTemplate");
                    userType.AddMemberName("IsPaneToggleButtonVisible");
                    userType.AddMemberName("IsPaneVisible");
                    userType.AddMemberName("IsTitleBarAutoPaddingEnabled");
                    userType.AddMemberName("MenuItemContainerStyle");
                    userType.AddMemberName("MenuItemContainerStyleSelector");
                    userType.AddMemberName("MenuItemTemplate");
                    userType.AddMemberName("MenuItemTemplateSelector");
                    userType.AddMemberName("MenuItemsSource");
                    userType.AddMemberName("OverflowLabelMode");
                    userType.AddMemberName("PaneCustomContent");
                    userType.AddMemberName("PaneDisplayMode");
                    userType.AddMemberName("PaneFooter");
                    userType.AddMemberName("PaneHeader");
                    userType.AddMemberName("PaneTitle");
                    userType.AddMemberName("PaneToggleButtonStyle");
                    userType.AddMemberName("SelectionFollowsFocus");
                    userType.AddMemberName("SettingsItem");
                    userType.AddMemberName("ShoulderNavigationEnabled");
                    userType.AddMemberName("TemplateSettings");
                    break;
                case  170: // Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_170_NavigationViewBackButtonVisible;
                    userType.AddEnumValue("Collapsed", global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Collapsed);
                    userType.AddEnumValue("Visible", global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Visible);
                    userType.AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Auto);
                    break;
                case  171: // System.Collections.Generic.IList`1<Object>
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, null);
                    userType.StaticInitializer = StaticInitializer_171_IList;
                    userType.CollectionAdd = VectorAdd_171_IList;
                    userType.SetIsReturnTypeStub();
                    break;
                case  172:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  173: // Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_173_NavigationViewDisplayMode;
                    userType.AddEnumValue("Minimal", global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Minimal);
                    userType.AddEnumValue("Compact", global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Compact);
                    userType.AddEnumValue("Expanded", global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Expanded);
                    break;
                case  174:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  175: // Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_175_NavigationViewOverflowLabelMode;
                    userType.AddEnumValue("MoreLabel", global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode.MoreLabel);
                    userType.AddEnumValue("NoLabel", global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode.NoLabel);
                    break;
                case  176: // Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_176_NavigationViewPaneDisplayMode;
                    userType.AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Auto);
                    userType.AddEnumValue("Left", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Left);
                    userType.AddEnumValue("Top", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Top);
                    userType.AddEnumValue("LeftCompact", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.LeftCompact);
                    userType.AddEnumValue("LeftMinimal", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.LeftMinimal);
                    break;
                case  177: // Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_177_NavigationViewSelectionFollowsFocus;
                    userType.AddEnumValue("Disabled", global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus.Disabled);
                    userType.AddEnumValue("Enabled", global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus.Enabled);
                    break;
                case  178: // Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_178_NavigationViewShoulderNavigationEnabled;
                    userType.AddEnumValue("WhenSelectionFollowsFocus", global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.WhenSelectionFollowsFocus);
                    userType.AddEnumValue("Always", global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.Always);
                    userType.AddEnumValue("Never", global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.Never);
                    break;
                case  179: // Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userType.StaticInitializer = StaticInitializer_179_NavigationViewTemplateSettings;
                    userType.SetIsReturnTypeStub();
                    break;
                case  180: // Microsoft.UI.Xaml.Controls.NavigationViewItem
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItemBase"));
                    userType.Activator = Activate_180_NavigationViewItem;
                    userType.StaticInitializer = StaticInitializer_180_NavigationViewItem;
                    userType.AddMemberName("Icon");
                    userType.AddMemberName("MenuItems");
                    userType.AddMemberName("CompactPaneLength");
                    userType.AddMemberName("HasUnrealizedChildren");
                    userType.AddMemberName("InfoBadge");
                    userType.AddMemberName("IsChildSelected");
                    userType.AddMemberName("IsExpanded");
                    userType.AddMemberName("MenuItemsSource");
                    userType.AddMemberName("SelectsOnInvoked");
                    break;
                case  181: // Microsoft.UI.Xaml.Controls.NavigationViewItemBase
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                    userType.StaticInitializer = StaticInitializer_181_NavigationViewItemBase;
                    userType.AddMemberName("IsSelected");
                    break;
                case  182:
                    xamlType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                    break;
                case  183: // Microsoft.UI.Xaml.Controls.InfoBadge
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userType.StaticInitializer = StaticInitializer_183_InfoBadge;
                    userType.SetIsReturnTypeStub();
                    break;
                case  184: // SyreTo.Winui3.Helpers.NavigationHelper
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.Activator = Activate_184_NavigationHelper;
                    userType.StaticInitializer = StaticInitializer_184_NavigationHelper;
                    userType.AddMemberName("NavigateTo");
                    userType.SetIsLocalType();
                    break;
                case  185: // SyreTo.Winui3.Views.ShellPage
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userType.StaticInitializer = StaticInitializer_185_ShellPage;
                    userType.AddMemberName("LoadedTask");
                    userType.AddMemberName("RenderingCompleteTask");
                    userType.AddMemberName("ViewModel");
                    userType.SetIsLocalType();
                    break;
                case  186: // System.Threading.Tasks.Task
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.StaticInitializer = StaticInitializer_186_Task;
                    userType.SetIsReturnTypeStub();
                    break;
                case  187: // SyreTo.Winui3.Views.StatsPage
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userType.Activator = Activate_187_StatsPage;
                    userType.StaticInitializer = StaticInitializer_187_StatsPage;
                    userType.AddMemberName("ViewModel");
                    userType.SetIsLocalType();
                    break;
                case  188: // SyreTo.Winui3.ViewModels.StatsViewModel
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userType.StaticInitializer = StaticInitializer_188_StatsViewModel;
                    userType.SetIsReturnTypeStub();
                    userType.SetIsLocalType();
                    break;
                case  189: // SyreTo.Winui3.Views.TagsPage
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userType.Activator = Activate_189_TagsPage;
                    userType.StaticInitializer = StaticInitializer_189_TagsPage;
                    userType.AddMemberName("ViewModel");
                    userType.SetIsLocalType();
                    break;
                case  190: // SyreTo.Winui3.ViewModels.TagsViewModel
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userType.StaticInitializer = StaticInitializer_190_TagsViewModel;
                    userType.SetIsReturnTypeStub();
                    userType.SetIsLocalType();
                    break;
                case  191: // SyreTo.Winui3.Behaviors.NavigationViewHeaderBehavior
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.Xaml.Interactivity.Behavior`1<Microsoft.UI.Xaml.Controls.NavigationView>"));
                    userType.Activator = Activate_191_NavigationViewHeaderBehavior;
                    userType.StaticInitializer = StaticInitializer_191_NavigationViewHeaderBehavior;
                    userType.AddMemberName("DefaultHeaderTemplate");
                    userType.AddMemberName("DefaultHeader");
                    userType.AddMemberName("HeaderMode");
                    userType.AddMemberName("HeaderContext");
                    userType.AddMemberName("HeaderTemplate");
                    userType.SetIsLocalType();
                    break;
                case  192: // Microsoft.Xaml.Interactivity.Behavior`1<Microsoft.UI.Xaml.Controls.NavigationView>
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.Xaml.Interactivity.Behavior"));
                    userType.StaticInitializer = StaticInitializer_192_Behavior;
                    userType.AddMemberName("AssociatedObject");
                    break;
                case  193: // Microsoft.Xaml.Interactivity.Behavior
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userType.StaticInitializer = StaticInitializer_193_Behavior;
                    break;
                case  194: // SyreTo.Winui3.Behaviors.NavigationViewHeaderMode
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType.StaticInitializer = StaticInitializer_194_NavigationViewHeaderMode;
                    userType.AddEnumValue("Always", global::SyreTo.Winui3.Behaviors.NavigationViewHeaderMode.Always);
                    userType.AddEnumValue("Never", global::SyreTo.Winui3.Behaviors.NavigationViewHeaderMode.Never);
                    userType.AddEnumValue("Minimal", global::SyreTo.Winui3.Behaviors.NavigationViewHeaderMode.Minimal);
                    userType.SetIsLocalType();
                    break;
                case  195: // Microsoft.UI.Xaml.Controls.WebView2
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.FrameworkElement"));
                    userType.Activator = Activate_195_WebView2;
                    userType.StaticInitializer = StaticInitializer_195_WebView2;
                    userType.AddMemberName("Source");
                    userType.AddMemberName("CanGoBack");
                    userType.AddMemberName("CanGoForward");
                    userType.AddMemberName("CoreWebView2");
                    userType.AddMemberName("DefaultBackgroundColor");
                    break;
                case  196: // System.Uri
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.StaticInitializer = StaticInitializer_196_Uri;
                    userType.SetIsReturnTypeStub();
                    break;
                case  197: // Microsoft.Web.WebView2.Core.CoreWebView2
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.StaticInitializer = StaticInitializer_197_CoreWebView2;
                    userType.SetIsReturnTypeStub();
                    break;
                case  198: // Windows.UI.Color
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));
                    userType.StaticInitializer = StaticInitializer_198_Color;
                    userType.SetIsReturnTypeStub();
                    break;
                case  199: // SyreTo.Winui3.Views.WebViewPage
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userType.Activator = Activate_199_WebViewPage;
                    userType.StaticInitializer = StaticInitializer_199_WebViewPage;
                    userType.AddMemberName("ViewModel");
                    userType.SetIsLocalType();
                    break;
                case  200: // SyreTo.Winui3.ViewModels.WebViewViewModel
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableRecipient"));
                    userType.StaticInitializer = StaticInitializer_200_WebViewViewModel;
                    userType.SetIsReturnTypeStub();
                    userType.SetIsLocalType();
                    break;
                case  201: // SyreTo.Winui3.Models.TreeViewNode
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userType.Activator = Activate_201_TreeViewNode;
                    userType.StaticInitializer = StaticInitializer_201_TreeViewNode;
                    userType.AddMemberName("Children");
                    userType.AddMemberName("Content");
                    userType.AddMemberName("Depth");
                    userType.AddMemberName("HasChildren");
                    userType.AddMemberName("HasUnrealizedChildren");
                    userType.AddMemberName("IsExpanded");
                    userType.AddMemberName("Parent");
                    userType.SetIsBindable();
                    break;
                case  202: // System.Collections.Generic.IList`1<SyreTo.Winui3.Models.TreeViewNode>
                    xamlType = userType = new global::SyreTo.Winui3.SyreTo_Winui3_XamlTypeInfo.XamlUserType(this, typeName, type, null);
                    userType.StaticInitializer = StaticInitializer_202_IList;
                    userType.CollectionAdd = VectorAdd_202_IList;
                    userType.SetIsReturnTypeStub();
                    break;
            }
            return xamlType;
        }
    }
}
