/*
 * Builds, in code, the visual tree for one row of the inspections list: a ViewCell holding a
 * Frame, with a column of details and a trailing ">" label side by side. Some visibility flags
 * bind to the BindingContext of the page element named "Inspections" (SectionLevel, ItemLevel,
 * TaskLevel). Which block shows therefore follows the list's current level, while text, colour and
 * the remaining flags come from each row's own item. Styles are applied as dynamic resources, and
 * captions are translated once at build time. Converters are found by key in the page's resources
 * first, then the application's.
 */
namespace ZenlaTix.Pages {
    using Xamarin.Forms;
    using Xamarin.Forms.Internals;
    using Xamarin.Forms.Xaml;


    public partial class ServiceOrderInspections : ContentPage, ILifetimePage {

        private sealed partial class ItemTemplateLoader {

            internal object LoadDataTemplate() {
                // The element named "Inspections" is the explicit source for every
                // "BindingContext.*Level" binding below, so those paths read the list's context
                // rather than the row item.
                object inspections = root.FindByName<object>("Inspections");

                ViewCell cell = new ViewCell();
                StackLayout customStack = new StackLayout();
                // A fresh scope per cell lets each cell register the names "SROView" and
                // "CustomStack" once without colliding with the registrations of other cells.
                NameScope nameScope = new NameScope();
                NameScope.SetNameScope(cell, nameScope);
                ((INameScope)nameScope).RegisterName("SROView", cell);
                // The StyleId is filled in only when it is still unset, so any value it already
                // holds is kept.
                if (cell.StyleId == null) {
                    cell.StyleId = "SROView";
                }
                ((INameScope)nameScope).RegisterName("CustomStack", customStack);
                if (customStack.StyleId == null) {
                    customStack.StyleId = "CustomStack";
                }
                // The page's handler is notified whenever this cell receives a new BindingContext,
                // for example when a row item is assigned to it.
                cell.BindingContextChanged += root.View_BindingContextChanged;

                Frame frame = new Frame();
                // A dynamic resource rather than a fixed style, so the frame picks up a different
                // "CustomFrameStyle" if the resource is later replaced.
                frame.SetDynamicResource(VisualElement.StyleProperty, "CustomFrameStyle");

                StackLayout row = new StackLayout { Orientation = StackOrientation.Horizontal };

                StackLayout details = new StackLayout {
                    Margin = new Thickness(2, 2, 2, 5),
                    HorizontalOptions = LayoutOptions.StartAndExpand
                };
                details.SetDynamicResource(VisualElement.StyleProperty, "VerticalStackStyle");

                CustomLabel sectionLabel = CreateLabel("CustomLabelCaptionStyle");
                sectionLabel.SetBinding(Label.TextProperty, "SectionCode");
                // The section code is shown only while the list context's SectionLevel is true.
                // Its text still comes from the row item.
                sectionLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.SectionLevel", source: inspections));
                details.Children.Add(sectionLabel);

                StackLayout itemStack = new StackLayout { HorizontalOptions = LayoutOptions.StartAndExpand };
                itemStack.SetDynamicResource(VisualElement.StyleProperty, "VerticalStackStyle");
                // This stack groups description, serial and item, and hides all three together
                // when the list context is not at ItemLevel.
                itemStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.ItemLevel", source: inspections));

                CustomLabel descriptionLabel = CreateLabel("CustomLabelCaptionStyle");
                descriptionLabel.SetBinding(Label.TextProperty, "Description");
                // If neither resource dictionary holds "vtbc", StaticConverter returns null and
                // this binding runs without a converter.
                descriptionLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("Description", converter: StaticConverter("vtbc")));
                itemStack.Children.Add(descriptionLabel);

                CustomLabel serialLabel = CreateLabel("CustomLabelStyle");
                serialLabel.SetBinding(Label.TextProperty, "SerNum");
                // Middle truncation keeps both the start and the end of a long serial number
                // visible.
                serialLabel.LineBreakMode = LineBreakMode.MiddleTruncation;
                serialLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("SerNum", converter: StaticConverter("vtbc")));
                itemStack.Children.Add(serialLabel);

                CustomLabel itemLabel = CreateLabel("CustomLabelStyle");
                itemLabel.SetBinding(Label.TextProperty, "Item");
                itemLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("Item", converter: StaticConverter("vtbc")));
                itemStack.Children.Add(itemLabel);
                details.Children.Add(itemStack);

                StackLayout progressStack = new StackLayout { Orientation = StackOrientation.Horizontal };
                // The same TaskLevel flag drives this stack through the "vtbci" converter, while
                // the task label and the not-applicable stack below bind TaskLevel directly.
                progressStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.TaskLevel", converter: StaticConverter("vtbci"), source: inspections));

                CustomLabel completedCaption = CreateLabel("CustomLabelInfoStyle");
                // Translated text is fixed when the cell is built. A language change afterwards
                // does not update cells that already exist.
                completedCaption.Text = Translated("sCompletedTasks_colon");
                // ColorIndicator colours all four progress pieces and the task label, so they
                // always share one colour per row.
                completedCaption.SetBinding(Label.TextColorProperty, "ColorIndicator");
                progressStack.Children.Add(completedCaption);

                CustomLabel completedLabel = CreateLabel("CustomLabelInfoStyle");
                completedLabel.SetBinding(Label.TextProperty, "TaskComplete");
                completedLabel.SetBinding(Label.TextColorProperty, "ColorIndicator");
                progressStack.Children.Add(completedLabel);

                CustomLabel ofCaption = CreateLabel("CustomLabelInfoStyle");
                ofCaption.Text = Translated("sOf");
                ofCaption.SetBinding(Label.TextColorProperty, "ColorIndicator");
                progressStack.Children.Add(ofCaption);

                CustomLabel totalLabel = CreateLabel("CustomLabelInfoStyle");
                totalLabel.SetBinding(Label.TextProperty, "TaskTotal");
                totalLabel.SetBinding(Label.TextColorProperty, "ColorIndicator");
                progressStack.Children.Add(totalLabel);
                details.Children.Add(progressStack);

                CustomLabel taskLabel = CreateLabel("CustomLabelCaptionStyle");
                taskLabel.SetBinding(Label.TextProperty, "InspectTask");
                taskLabel.SetBinding(Label.TextColorProperty, "ColorIndicator");
                taskLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.TaskLevel", source: inspections));
                details.Children.Add(taskLabel);

                StackLayout notApplicableStack = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 5d };
                notApplicableStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.TaskLevel", source: inspections));

                CustomLabel notApplicableLabel = CreateLabel("CustomLabelCaptionStyle");
                notApplicableLabel.Text = Translated("sNotApplicable");
                // This is nested inside a stack gated by TaskLevel, so it shows only when both
                // that flag and the converted InspReq value make it visible.
                notApplicableLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("InspReq", converter: StaticConverter("vtbci")));
                notApplicableStack.Children.Add(notApplicableLabel);
                details.Children.Add(notApplicableStack);

                StackLayout expectedStack = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 5d };
                // Both the expected-value stack and the low/high range stack bind the row item's
                // IsNumeric flag, so they appear and disappear together.
                expectedStack.SetBinding(VisualElement.IsVisibleProperty, "IsNumeric");

                CustomLabel expectedCaption = CreateLabel("CustomLabelInfoStyle");
                expectedCaption.Text = Translated("sSSSFSExpectedValue_colon");
                expectedStack.Children.Add(expectedCaption);

                CustomLabel expectedLabel = CreateLabel("CustomLabelInfoStyle");
                expectedLabel.SetBinding(Label.TextProperty, "ExpectedValue");
                expectedStack.Children.Add(expectedLabel);
                details.Children.Add(expectedStack);

                StackLayout rangeStack = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 5d };
                rangeStack.SetBinding(VisualElement.IsVisibleProperty, "IsNumeric");

                CustomLabel lowCaption = CreateLabel("CustomLabelInfoStyle");
                lowCaption.Text = Translated("sLow_colon");
                rangeStack.Children.Add(lowCaption);

                CustomLabel lowLabel = CreateLabel("CustomLabelInfoStyle");
                // "{0:N}" formats with group separators and the culture's default decimals. In
                // en-US, a LowValue of 1234.5 becomes "1,234.50".
                lowLabel.SetBinding(Label.TextProperty, new Binding("LowValue", stringFormat: "{0:N}"));
                rangeStack.Children.Add(lowLabel);

                CustomLabel highCaption = CreateLabel("CustomLabelInfoStyle");
                highCaption.Text = Translated("sHigh_colon");
                rangeStack.Children.Add(highCaption);

                CustomLabel highLabel = CreateLabel("CustomLabelInfoStyle");
                highLabel.SetBinding(Label.TextProperty, new Binding("HighValue", stringFormat: "{0:N}"));
                rangeStack.Children.Add(highLabel);
                details.Children.Add(rangeStack);

                StackLayout valueStack = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Fill };
                // The value stack follows the row's InspReq, and each child is further gated by
                // TaskLevel, so text shows only when both are true.
                valueStack.SetBinding(VisualElement.IsVisibleProperty, "InspReq");

                CustomLabel valueCaption = CreateLabel("CustomLabelCaptionStyle");
                valueCaption.Text = Translated("sValue_colon");
                valueCaption.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.TaskLevel", source: inspections));
                valueStack.Children.Add(valueCaption);

                CustomLabel valueLabel = CreateLabel("CustomLabelStyle");
                valueLabel.SetBinding(Label.TextProperty, "MeasValue");
                valueLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.TaskLevel", source: inspections));
                valueStack.Children.Add(valueLabel);
                details.Children.Add(valueStack);

                StackLayout adjustedStack = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Fill };
                // The adjusted value appears only for rows whose InitialFailure is true.
                adjustedStack.SetBinding(VisualElement.IsVisibleProperty, "InitialFailure");

                CustomLabel adjustedCaption = CreateLabel("CustomLabelCaptionStyle");
                adjustedCaption.Text = Translated("sAdjusted_colon");
                adjustedStack.Children.Add(adjustedCaption);

                CustomLabel adjustedLabel = CreateLabel("CustomLabelStyle");
                adjustedLabel.SetBinding(Label.TextProperty, "AdjValue");
                adjustedStack.Children.Add(adjustedLabel);
                details.Children.Add(adjustedStack);

                // The custom stack starts hidden and holds only a 5-unit spacer label. It was
                // registered by name in the cell's scope above.
                customStack.IsVisible = false;
                customStack.Children.Add(new Label { HeightRequest = 5d, HorizontalOptions = LayoutOptions.FillAndExpand });
                details.Children.Add(customStack);
                row.Children.Add(details);

                // The arrow does not go through CreateLabel. It has a fixed size of 30 and takes
                // only its colour from the "AccentForeground" resource.
                CustomLabel arrowLabel = new CustomLabel {
                    Text = ">",
                    FontSize = 30d,
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.Center
                };
                arrowLabel.SetDynamicResource(Label.TextColorProperty, "AccentForeground");
                row.Children.Add(arrowLabel);

                // The frame and the cell views are assigned last, after every child is in place,
                // and the finished cell is returned for the list to use.
                frame.Content = row;
                cell.View = frame;
                return cell;
            }

            /// <summary>
            /// Sets the label's Style as a dynamic resource under styleKey. If no resource has that
            /// key, the label keeps its default look.
            /// </summary>
            private static CustomLabel CreateLabel(string styleKey) {
                CustomLabel label = new CustomLabel();
                label.SetDynamicResource(VisualElement.StyleProperty, styleKey);
                return label;
            }

            /// <summary>
            /// Calls the markup extension directly outside XAML, with no service provider, and
            /// casts its result to string. The returned text is captured once and not refreshed.
            /// </summary>
            private static string Translated(string key) {
                return (string)((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
            }

            /// <summary>
            /// Looks the key up in the page's Resources first and only then in
            /// Application.Current.Resources, so a page entry wins over an application entry with
            /// the same key. The lookup runs again on every call, once per converter binding per
            /// cell. A value found under the key that is not an IValueConverter makes the cast
            /// throw, and a key found in neither dictionary gives null.
            /// </summary>
            private IValueConverter StaticConverter(string key) {
                object value;
                if (root.Resources != null && root.Resources.TryGetValue(key, out value)) {
                    return (IValueConverter)value;
                }
                if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out value)) {
                    return (IValueConverter)value;
                }
                return null;
            }
        }
    }
}
