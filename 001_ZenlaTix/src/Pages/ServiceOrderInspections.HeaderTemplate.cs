/*
 * Builds, in code, the view for one row of the service order inspections list, with its text
 * filled by data bindings to the row's item. LoadDataTemplate nests StackLayouts: a horizontal row
 * holds a "<" marker and a vertical column of caption and value lines for service order, line,
 * type, section, serial number and item. Fixed captions come from TranslateText, which asks a
 * TranslateExtension for the text of a resource key. Styles and colors are dynamic resources
 * looked up by key, so they follow resource changes at run time. No binding names a source, so
 * each one resolves against whatever BindingContext the finished view is given.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZenlaTix.Pages
{
    public partial class ServiceOrderInspections : ContentPage, ILifetimePage
    {
        #region Methods

        /// <summary>
        /// Creates the view of one inspection row
        /// </summary>
        /// <returns>The <see cref="object"/></returns>
        internal object LoadDataTemplate()
        {
            // Despite its name this is a StackLayout; Thickness(10, 10) gives 10 units on the left
            // and right and 10 on the top and bottom.
            var grid = new StackLayout { Padding = new Thickness(10, 10) };
            // A dynamic resource is used instead of a fixed Style, so if the "VerticalStackStyle"
            // entry is replaced later, rows already built pick up the new style.
            grid.SetDynamicResource(VisualElement.StyleProperty, "VerticalStackStyle");
            {
                var rowGrid = new StackLayout { Orientation = StackOrientation.Horizontal };
                {
                    {
                        var infoLabel = new CustomLabel { Text = "<" };
                        // The font size property holds a double, so the value is given as a double
                        // literal.
                        infoLabel.SetValue(Label.FontSizeProperty, 30d);
                        {
                            infoLabel.SetValue(View.HorizontalOptionsProperty, LayoutOptions.End);
                            infoLabel.SetValue(View.VerticalOptionsProperty, LayoutOptions.Center);
                            // The "<" marker is shown only for rows whose item has a true IsChild
                            // value.
                            infoLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsChild"));
                            infoLabel.SetDynamicResource(Label.TextColorProperty, "AccentForeground");
                        }

                        {
                            // The recognizer goes on the whole row, not on the marker, so a tap
                            // anywhere in the row runs the bound ParentCommand, even when the
                            // marker is hidden.
                            var tapGesture = new TapGestureRecognizer();
                            tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("ParentCommand"));
                            rowGrid.GestureRecognizers.Add(tapGesture);
                        }

                        rowGrid.Children.Add(infoLabel);
                    }

                    // StartAndExpand lets this column take the width left over beside the marker.
                    var rightGrid = new StackLayout { Spacing = 0, HorizontalOptions = LayoutOptions.StartAndExpand };
                    rightGrid.SetDynamicResource(VisualElement.StyleProperty, "VerticalStackStyle");

                    {
                        var headerGrid = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 5 };

                        {
                            // The caption is looked up once, when the row is built, and assigned
                            // as plain text. Rows that already exist keep their text until they
                            // are built again.
                            var titleLabel = new CustomLabel { Text = TranslateText("sSRO_colon"), };
                            titleLabel.SetDynamicResource(VisualElement.StyleProperty, "CustomLabelCaptionStyle");
                            titleLabel.SetDynamicResource(Label.TextColorProperty, "AccentForeground");

                            headerGrid.Children.Add(titleLabel);
                        }

                        {
                            var contentLabel = new CustomLabel();
                            // This binding gives only a path, so it reads SroNum from the row's
                            // BindingContext.
                            contentLabel.SetBinding(Label.TextProperty, "SroNum");
                            contentLabel.SetDynamicResource(VisualElement.StyleProperty, "CustomLabelCaptionStyle");
                            contentLabel.SetDynamicResource(Label.TextColorProperty, "AccentForeground");

                            // The margin leaves 2 units before the value and 5 after it. This
                            // separates it from the next caption on the same line.
                            contentLabel.SetValue(View.MarginProperty, new Thickness(2, 0, 5, 0));
                            headerGrid.Children.Add(contentLabel);
                        }

                        {
                            var titleLabel = new CustomLabel { Text = TranslateText("sLine_colon"), };
                            titleLabel.SetDynamicResource(VisualElement.StyleProperty, "CustomLabelCaptionStyle");
                            titleLabel.SetDynamicResource(Label.TextColorProperty, "AccentForeground");

                            headerGrid.Children.Add(titleLabel);
                        }

                        {
                            var contentLabel = new CustomLabel();
                            // The line number sits on the same horizontal line as the service
                            // order number, after its own caption.
                            contentLabel.SetBinding(Label.TextProperty, "SroLine");
                            contentLabel.SetDynamicResource(VisualElement.StyleProperty, "CustomLabelCaptionStyle");
                            contentLabel.SetDynamicResource(Label.TextColorProperty, "AccentForeground");

                            contentLabel.SetValue(View.MarginProperty, new Thickness(2, 0, 5, 0));
                            headerGrid.Children.Add(contentLabel);
                        }

                        rightGrid.Children.Add(headerGrid);
                    }

                    {
                        var headerGrid = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 5 };

                        {
                            var titleLabel = new CustomLabel { Text = TranslateText("sType_colon"), };
                            titleLabel.SetDynamicResource(VisualElement.StyleProperty, "CustomLabelCaptionStyle");
                            titleLabel.SetDynamicResource(Label.TextColorProperty, "AccentForeground");

                            headerGrid.Children.Add(titleLabel);
                        }

                        {
                            var contentLabel = new CustomLabel();
                            // The inspection type has its own line, so a long type value does not
                            // push the order and line values aside.
                            contentLabel.SetBinding(Label.TextProperty, "InspectType");
                            contentLabel.SetDynamicResource(VisualElement.StyleProperty, "CustomLabelCaptionStyle");
                            contentLabel.SetDynamicResource(Label.TextColorProperty, "AccentForeground");


                            headerGrid.Children.Add(contentLabel);
                        }

                        rightGrid.Children.Add(headerGrid);
                    }

                    {
                        var headerGrid = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 5 };
                        // The whole section line, caption included, is hidden unless IsChild is
                        // true. This matches the rows that show the "<" marker.
                        headerGrid.SetBinding(VisualElement.IsVisibleProperty, "IsChild");


                        {
                            var titleLabel = new CustomLabel { Text = TranslateText("sSection_colon"), };
                            titleLabel.SetDynamicResource(VisualElement.StyleProperty, "CustomLabelCaptionStyle");
                            titleLabel.SetDynamicResource(Label.TextColorProperty, "AccentForeground");

                            headerGrid.Children.Add(titleLabel);
                        }

                        {
                            var contentLabel = new CustomLabel();
                            contentLabel.SetBinding(Label.TextProperty, "SectionCode");

                            contentLabel.SetDynamicResource(VisualElement.StyleProperty, "CustomLabelCaptionStyle");
                            contentLabel.SetDynamicResource(Label.TextColorProperty, "AccentForeground");
                            contentLabel.SetValue(View.MarginProperty, new Thickness(2, 0, 5, 0));
                            // The value label is also bound to IsChild, on top of the binding on
                            // its parent line.
                            contentLabel.SetBinding(VisualElement.IsVisibleProperty, "IsChild");
                            headerGrid.Children.Add(contentLabel);
                        }

                        rightGrid.Children.Add(headerGrid);
                    }

                    {
                        var contentLabel = new CustomLabel();
                        contentLabel.SetBinding(Label.TextProperty, "SerNum");
                        // With middle truncation, a long serial number that does not fit keeps its
                        // start and end and drops characters in the middle.
                        contentLabel.SetValue(Label.LineBreakModeProperty, LineBreakMode.MiddleTruncation);
                        contentLabel.SetDynamicResource(VisualElement.StyleProperty, "CustomLabelCaptionStyle");
                        contentLabel.SetDynamicResource(Label.TextColorProperty, "AccentForeground");

                        contentLabel.SetValue(View.MarginProperty, new Thickness(2, 0, 5, 0));
                        // The serial number is shown only when the item's TaskLevel value is true.
                        contentLabel.SetBinding(VisualElement.IsVisibleProperty, "TaskLevel");
                        rightGrid.Children.Add(contentLabel);
                    }

                    {
                        var contentLabel = new CustomLabel();
                        contentLabel.SetBinding(Label.TextProperty, "Item");
                        contentLabel.SetDynamicResource(VisualElement.StyleProperty, "CustomLabelCaptionStyle");
                        contentLabel.SetDynamicResource(Label.TextColorProperty, "AccentForeground");
                        contentLabel.SetValue(View.MarginProperty, new Thickness(2, 0, 5, 0));
                        // The item text uses the same TaskLevel binding as the serial number, so
                        // the two lines appear and disappear together.
                        contentLabel.SetBinding(VisualElement.IsVisibleProperty, "TaskLevel");
                        rightGrid.Children.Add(contentLabel);
                    }

                    // The column is added after the marker, so the marker sits to its left.
                    rowGrid.Children.Add(rightGrid);
                }

                // The row is the only child of the padded outer stack.
                grid.Children.Add(rowGrid);
            }
            // The caller gets the outer StackLayout, typed as object.
            return grid;
        }

        /// <summary>
        /// Returns the translated text for the given resource key
        /// </summary>
        /// <param name="key">The resource key</param>
        /// <returns>The <see cref="string"/></returns>
        private static string TranslateText(string key)
        {
            // A new TranslateExtension is made for each call and used through IMarkupExtension
            // with a null service provider. The cast to string throws if the returned value is
            // some other type.
            return (string)((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
        }

        #endregion
    }
}
