/*
 * Shows a long plain-text document as a stack of WPF elements in BodyPanel, one element per source
 * line. The constructor renders the body first, then optionally appends a collapsed fold block,
 * then clamps the window to the work area. AddFold and AddLinkRow are public and add to the end of
 * BodyPanel, so calling them later places their rows after everything already there, in call
 * order. Text passed through Hangul.KeepAll is what appears on screen, except the fold's full
 * text, which is shown as given.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorneNia.Ui
{
    /// <summary>
    /// 긴 문서(정책 원문) 표시용. # 제목줄, - 글머리, ! 강조 상자, 빈 줄만 해석하는 아주 단순한 렌더러.
    ///
    /// <para>본문 끝에 컴팩트한 접힘 섹션({@see AddFold})을 덧붙일 수 있다 — "전문 보기"를 누를 때만 열린다.</para>
    /// </summary>
    public partial class TextViewWindow : Window
    {
        /// <summary>
        /// Passes null for all fold arguments, and a null fold body means no fold block is built.
        /// </summary>
        public TextViewWindow(string title, string body) : this(title, body, null, null, null) { }

        /// <summary>
        /// <paramref name="foldBody"/> 가 비어 있지 않으면 본문 아래에 "전문 보기" 접힘 블록을 만든다.
        /// </summary>
        public TextViewWindow(string title, string body, string foldTitle, string foldSummary, string foldBody)
        {
            // Must run first because TitleText, BodyPanel and the styles that Render looks up come
            // from the XAML.
            InitializeComponent();
            TitleText.Text = title;
            // A null body becomes "", which splits into one empty line and so renders as a single
            // 6-unit spacer.
            Render(body ?? "");
            // A whitespace-only fold body skips the whole fold, even if a title or summary was
            // given.
            if (!string.IsNullOrWhiteSpace(foldBody))
            {
                AddFold(foldTitle, foldSummary, foldBody);
            }

            // 긴 문서가 작업 영역을 넘지 않게.
            var work = SystemParameters.WorkArea;
            // Clamps the designed size to the work area minus 24, so a designed Height of 1200 on
            // a 1040-tall work area becomes 1016, while smaller sizes are kept.
            Height = Math.Min(Height, work.Height - 24);
            Width = Math.Min(Width, work.Width - 24);
        }

        /// <summary>본문을 줄 단위로 해석해 BodyPanel 에 쌓는다.</summary>
        private void Render(string body)
        {
            // Looked up once per render, and FindResource throws if either style is missing.
            var headingStyle = (Style)FindResource("DocHeading");
            var textStyle = (Style)FindResource("DocText");
            bool first = true;

            // CRLF is normalized to LF before splitting, and a lone CR does not start a new line.
            foreach (string raw in body.Replace("\r\n", "\n").Split('\n'))
            {
                // Only trailing whitespace is removed, so an indented "  - x" is plain text rather
                // than a bullet, and a line of only spaces becomes a spacer.
                string line = raw.TrimEnd();
                if (line.Length == 0)
                {
                    BodyPanel.Children.Add(new Border { Height = 6 });
                    continue;
                }

                // The marker needs its following space: "# " trims to "#", misses this test and
                // renders as a plain "#" paragraph, and Substring(2) drops the marker and the
                // space.
                if (line.StartsWith("# ", StringComparison.Ordinal))
                {
                    var heading = new TextBlock { Text = Hangul.KeepAll(line.Substring(2)), Style = headingStyle };
                    // first is still true when only blank lines came before, so a heading after
                    // leading blank lines also gets this tighter top margin.
                    if (first) { heading.Margin = new Thickness(0, 4, 0, 8); }
                    BodyPanel.Children.Add(heading);
                }
                else if (line.StartsWith("- ", StringComparison.Ordinal))
                {
                    // The fixed 20-wide column holds the bullet and the star column takes the
                    // rest, so wrapped item text lines up under its first line.
                    var bulletRow = new Grid { Margin = new Thickness(4, 2, 0, 2) };
                    bulletRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
                    bulletRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    var bullet = new TextBlock { Text = "•", Style = textStyle, Margin = new Thickness(0, 2, 0, 2) };
                    var itemText = new TextBlock { Text = Hangul.KeepAll(line.Substring(2)), Style = textStyle };
                    // The bullet stays in the default column 0.
                    Grid.SetColumn(itemText, 1);
                    bulletRow.Children.Add(bullet);
                    bulletRow.Children.Add(itemText);
                    BodyPanel.Children.Add(bulletRow);
                }
                else if (line.StartsWith("! ", StringComparison.Ordinal))
                {
                    // Foreground is set here to override the text style's colour inside the shaded
                    // box.
                    var note = new Border
                    {
                        Background = (Brush)FindResource("SoftBrush"),
                        CornerRadius = new CornerRadius(14),
                        Padding = new Thickness(16, 10, 16, 10),
                        Margin = new Thickness(0, 6, 0, 6),
                        Child = new TextBlock
                        {
                            Text = Hangul.KeepAll(line.Substring(2)),
                            Style = textStyle,
                            Foreground = (Brush)FindResource("TextPrimaryBrush"),
                        },
                    };
                    BodyPanel.Children.Add(note);
                }
                else
                {
                    // Any other line, including an unknown marker, becomes a plain paragraph with
                    // the marker kept.
                    BodyPanel.Children.Add(new TextBlock { Text = Hangul.KeepAll(line), Style = textStyle });
                }
                // Cleared after every non-blank line, so only the first non-blank line can get the
                // first-heading margin.
                first = false;
            }
        }

        /// <summary>본문 아래에 접힘 블록을 덧붙인다. 접힘 상태가 기본이고 버튼으로만 펼친다.</summary>
        public void AddFold(string title, string summary, string body)
        {
            // Uses the same resource keys as Render, and each fold call appends a new block, so
            // calling it twice gives two folds.
            var textStyle = (Style)FindResource("DocText");

            // Spacer separating the fold from the content above it.
            BodyPanel.Children.Add(new Border { Height = 6 });

            // Title and summary are each optional; an empty one is simply not added.
            if (!string.IsNullOrEmpty(title))
            {
                BodyPanel.Children.Add(new TextBlock
                {
                    Text = Hangul.KeepAll(title),
                    Style = (Style)FindResource("DocHeading"),
                });
            }
            if (!string.IsNullOrEmpty(summary))
            {
                BodyPanel.Children.Add(new TextBlock { Text = Hangul.KeepAll(summary), Style = textStyle });
            }

            // 전문 본문 — 처음에는 보이지 않는다.
            var fullText = new TextBlock
            {
                Text = body,
                Style = textStyle,
                FontSize = 13,
                LineHeight = 20,
                Foreground = (Brush)FindResource("TextMutedBrush"),
            };
            // Starts Collapsed, so the full text takes no layout space until the button opens it.
            var box = new Border
            {
                Background = (Brush)FindResource("SoftBrush"),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(18, 14, 18, 14),
                Margin = new Thickness(0, 10, 0, 4),
                Child = fullText,
                Visibility = Visibility.Collapsed,
            };

            // Holds the button text that the click handler toggles.
            var btn = new Button
            {
                Content = "전문 보기  ▼",
                Style = (Style)FindResource("SecondaryButton"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                MinWidth = 130,
                Margin = new Thickness(0, 10, 0, 0),
            };
            // The state comes from the box itself: the first click makes it Visible and shows "접기
            // ▲", the second collapses it and restores "전문 보기  ▼".
            btn.Click += (_, __) =>
            {
                bool show = box.Visibility != Visibility.Visible;
                box.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                btn.Content = show ? "접기  ▲" : "전문 보기  ▼";
                // 펼친 경우 펼친 상자가 보이도록 스크롤한다.
                if (show)
                {
                    // Asks any enclosing scroll viewer to scroll the box into view.
                    box.BringIntoView();
                }
            };

            // The button is added before the box, so the box opens below the button.
            BodyPanel.Children.Add(btn);
            BodyPanel.Children.Add(box);
        }

        /// <summary>
        /// 본문 줄 하나를 "텍스트 → 오른쪽 >" 탭 가능한 행으로 추가한다. 행 클릭 시 주소를 브라우저로 연다.
        /// </summary>
        public void AddLinkRow(string text, string url)
        {
            // The tooltip shows the raw URL that the row opens.
            var grid = new Grid
            {
                Margin = new Thickness(0, 6, 0, 2),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = System.Windows.Media.Brushes.Transparent, // 빈 영역 클릭도 받도록
                ToolTip = url,
            };
            // The star column takes the label, and the Auto column keeps the arrow pinned to the
            // right edge.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The row is wrapped in a border with divider lines above and below and padding, and
            // the whole border is the click target.
            var row = new Border
            {
                BorderBrush = (Brush)FindResource("DividerBrush"),
                BorderThickness = new Thickness(0, 1, 0, 1),
                Padding = new Thickness(4, 12, 4, 12),
                Child = grid,
            };

            var label = new TextBlock
            {
                Text = Hangul.KeepAll(text),
                Style = (Style)FindResource("DocText"),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0),
            };
            // 오른쪽 화살표(chevron-right) 선 아이콘.
            var arrow = new ContentControl
            {
                Style = (Style)FindResource("LineIcon"),
                Tag = FindResource("GeoChevronRight"),
                Foreground = (Brush)FindResource("AccentBrush"),
                Width = 20, Height = 20,
            };
            // Only the arrow needs a column; the label stays in column 0.
            Grid.SetColumn(arrow, 1);
            grid.Children.Add(label);
            grid.Children.Add(arrow);

            // Links.Open checks for http/https and reports failures in its own dialog, so no
            // result is handled here.
            row.MouseLeftButtonUp += (_, __) => Links.Open(url, this);
            BodyPanel.Children.Add(row);
        }

        /// <summary>
        /// Closes the window from the close button.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e) { Close(); }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape closes the window the same way as the close button.
            if (e.Key == System.Windows.Input.Key.Escape) { Close(); }
        }

        private void Card_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws InvalidOperationException when the left button is no longer down,
            // and that case is ignored instead of crashing.
            try { DragMove(); } catch (InvalidOperationException) { }
        }
    }
}
