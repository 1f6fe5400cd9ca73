/*
 * Turns the text and selections of two generator dialogs into settings records, one for tags and
 * keychains and one for drilling templates with an optional ruler. The static TryRead methods do
 * the parsing and range checks, and each returns either a settings value or an Italian message for
 * the user. Each dialog context class holds its WPF controls and maps combo indexes to enums. On
 * every change it first shows or hides rows, then reads the settings, then redraws the preview
 * canvas and a summary line. Template settings have to be read before the ruler settings, because
 * the ruler check uses the template size. The tag context also builds the items, checks them
 * against the machine area, positions them and adds them to the workspace.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Mitania.Localization;

namespace Mitania
{
    public partial class MainWindow
    {
        /// <summary>
        /// Reads the tag generator fields. On failure settings is only a placeholder and
        /// validationError says what to fix. Secondary text, hole and inner-frame values are read
        /// only when they are in use; unused ones are stored as zero.
        /// </summary>
        private static bool TryReadTagGeneratorSettings(string widthText, string heightText, string radiusText, string text, string secondaryText, string fontSizeText, string secondaryFontSizeText, string lineGapText, string textMarginText, string textOffsetText, string fontFamilyName, bool isFontBold, string holeDiameterText, string holeSlotLengthText, string holeOffsetText, string columnsText, string rowsText, string gapXText, string gapYText, int shapeIndex, int holeSideIndex, TagHoleLayout holeLayout, TagHoleKind holeKind, TagTextAlignment textAlignment, bool innerFrameEnabled, string innerFrameInsetText, out TagGeneratorSettings settings, out string validationError)
        {
            settings = default;
            validationError = string.Empty;
            // Both sides must parse as positive, so zero is refused, and 1000 mm is the largest
            // accepted value on each side.
            if (!TryParsePositive(widthText, out double width) || !TryParsePositive(heightText, out double height) || width > 1000 || height > 1000)
            {
                validationError = "Inserisci larghezza e altezza valide (massimo 1000 mm).";
                return false;
            }

            // A combo with no selection reports -1, which becomes shape 0 here. An index above 4
            // becomes shape 4.
            shapeIndex = Math.Clamp(shapeIndex, 0, 4);
            // Zero is a valid radius and gives square corners. The radius is parsed for every
            // shape, so an invalid value blocks the dialog even when the radius row is hidden.
            if (!TryParseNonNegative(radiusText, out double radius))
            {
                validationError = "Il raggio degli angoli non può essere negativo.";
                return false;
            }

            // The radius is clamped silently, as in the frame generator.
            radius = Math.Min(radius, Math.Min(width, height) / 2d);
            // A null or all-whitespace entry becomes an empty string. Text made only of spaces
            // therefore counts as no text in the shape 4 check below.
            string mainText = text?.Trim() ?? string.Empty;
            string secondText = secondaryText?.Trim() ?? string.Empty;
            // Shape 4 is the offset outline of the text itself, so it needs text.
            if (shapeIndex == 4 && mainText.Length == 0)
            {
                validationError = "La scritta offset portachiavi richiede un testo.";
                return false;
            }

            // The font size must be above zero, while the margin and the outline offset may be
            // zero. All three are parsed for every shape.
            if (!TryParsePositive(fontSizeText, out double fontSize) ||
                !TryParseNonNegative(textMarginText, out double textMargin) ||
                !TryParseNonNegative(textOffsetText, out double textOffset))
            {
                validationError = "Dimensione testo, margine e offset del testo devono essere validi.";
                return false;
            }

            double secondaryFontSize = 0;
            double lineGap = 0;
            // The second-line font size and line gap are checked only when the trimmed second line
            // has characters. Otherwise both stay zero, whatever the fields contain.
            if (secondText.Length > 0 &&
                (!TryParsePositive(secondaryFontSizeText, out secondaryFontSize) || !TryParseNonNegative(lineGapText, out lineGap)))
            {
                validationError = "Dimensione della seconda riga e interlinea devono essere valide.";
                return false;
            }

            if (!TryParsePositiveIntFrame(columnsText, out int columns) || !TryParsePositiveIntFrame(rowsText, out int rows))
            {
                validationError = "Colonne e righe devono essere interi maggiori di zero.";
                return false;
            }

            // A gap of zero is allowed, so copies can touch edge to edge.
            if (!TryParseNonNegative(gapXText, out double gapX) || !TryParseNonNegative(gapYText, out double gapY))
            {
                validationError = "Le distanze tra le copie non possono essere negative.";
                return false;
            }

            // The per-axis limits are tested first, so the product is only computed for values up
            // to 40 each (at most 1600) and cannot overflow an int. For example, 20 × 15 = 300
            // passes and 20 × 16 = 320 is refused.
            if (columns > 40 || rows > 40 || columns * rows > 300)
            {
                validationError = "Troppe targhette. Riduci colonne o righe.";
                return false;
            }

            double holeDiameter = 0;
            double holeSlotLength = 0;
            double holeOffset = 0;
            if (holeLayout != TagHoleLayout.None)
            {
                if (!TryParsePositive(holeDiameterText, out holeDiameter) || !TryParsePositive(holeOffsetText, out holeOffset))
                {
                    validationError = "Diametro e distanza del foro devono essere maggiori di zero.";
                    return false;
                }

                // Only the two slot kinds read the slot length, and a length equal to the diameter
                // is accepted. A round hole keeps holeSlotLength at zero, so holeExtent below is
                // just the diameter.
                if (holeKind != TagHoleKind.Circle && (!TryParsePositive(holeSlotLengthText, out holeSlotLength) || holeSlotLength < holeDiameter))
                {
                    validationError = "La lunghezza dell'asola deve essere almeno uguale alla sua larghezza.";
                    return false;
                }

                // The hole has to stay inside the tag: its edge no closer to the border than zero.
                double holeExtent = Math.Max(holeDiameter, holeSlotLength);
                // The offset is measured to the hole centre, so it must be at least half the
                // extent. A 4 mm round hole needs an offset of at least 2 mm, so 1.5 is refused.
                // An 8 × 4 mm slot needs 4 mm. A 20 mm extent on a 50 × 20 mm tag is refused
                // because it is not smaller than the short side.
                if (holeExtent >= Math.Min(width, height) || holeOffset < holeExtent / 2d)
                {
                    validationError = "Il foro è troppo grande o troppo vicino al bordo della targhetta.";
                    return false;
                }
            }

            double innerFrameInset = 0;
            // The inset applies on both sides, so twice the inset must stay below the short side.
            // On a 50 × 20 mm tag an inset of 10 mm (20 ≥ 20) is refused and 9.5 mm passes.
            if (innerFrameEnabled && (!TryParsePositive(innerFrameInsetText, out innerFrameInset) || innerFrameInset * 2d >= Math.Min(width, height)))
            {
                validationError = "La distanza della cornice interna deve lasciare spazio dentro la targhetta.";
                return false;
            }

            // A blank font name falls back to Segoe UI, and the hole side index is kept within
            // 0–3.
            settings = new TagGeneratorSettings(width, height, radius, mainText, secondText, fontSize, secondaryFontSize, lineGap, textMargin, textOffset,
                string.IsNullOrWhiteSpace(fontFamilyName) ? "Segoe UI" : fontFamilyName, isFontBold, holeDiameter, holeSlotLength, holeOffset,
                Math.Clamp(holeSideIndex, 0, 3), holeLayout, holeKind, textAlignment, innerFrameEnabled, innerFrameInset, columns, rows, gapX, gapY, shapeIndex);
            return true;
        }

        /// <summary>
        /// Reads the template fields. The elements must fit in the span inside the margins: with
        /// automatic spacing each cell must hold one element, with a manual pitch the pitch must
        /// not let elements overlap and the last one must end inside the sheet.
        /// </summary>
        private static bool TryReadTemplateGeneratorSettings(string widthText, string heightText, string cornerRadiusText, string elementSizeText, string slotLengthText, string columnsText, string rowsText, string marginXText, string marginYText, string pitchXText, string pitchYText, bool useManualPitch, TemplateElementKind elementKind, out TemplateGeneratorSettings settings, out string validationError)
        {
            settings = default;
            validationError = string.Empty;
            // Same rule as for tags but with a 2000 mm limit: both sides positive, 2000 itself
            // accepted.
            if (!TryParsePositive(widthText, out double width) || !TryParsePositive(heightText, out double height) || width > 2000 || height > 2000)
            {
                validationError = "Inserisci larghezza e altezza valide della dima (massimo 2000 mm).";
                return false;
            }

            if (!TryParseNonNegative(cornerRadiusText, out double cornerRadius) ||
                !TryParsePositive(elementSizeText, out double elementSize) ||
                !TryParseNonNegative(marginXText, out double marginX) ||
                !TryParseNonNegative(marginYText, out double marginY))
            {
                validationError = "Raggio, misura elemento e margini devono essere validi.";
                return false;
            }

            // The corner radius is clamped without a message. On a 100 × 60 mm sheet, 45 becomes
            // 30.
            cornerRadius = Math.Min(cornerRadius, Math.Min(width, height) / 2d);
            // For circles and squares the slot length stays equal to the element size, so the
            // stored settings always carry a usable length.
            double slotLength = elementSize;
            // The pattern reads as "kind is one of the slot kinds" and then the parse. A slot that
            // is exactly as long as it is wide is accepted.
            if (elementKind is TemplateElementKind.HorizontalSlot or TemplateElementKind.VerticalSlot &&
                (!TryParsePositive(slotLengthText, out slotLength) || slotLength < elementSize))
            {
                validationError = "La lunghezza dell'asola deve essere almeno uguale alla sua larghezza.";
                return false;
            }

            // The long cast keeps the product from overflowing. There is no per-axis cap here,
            // only the 300-element total, so a single row of 300 passes.
            if (!TryParsePositiveIntFrame(columnsText, out int columns) || !TryParsePositiveIntFrame(rowsText, out int rows) || columns * (long)rows > 300)
            {
                validationError = "Colonne e righe devono essere interi maggiori di zero, senza superare il limite di elementi.";
                return false;
            }

            double pitchX = 0;
            double pitchY = 0;
            // With automatic spacing both pitches stay zero. ResolveTemplatePitch receives
            // useManualPitch and works out the cell size itself.
            if (useManualPitch && (!TryParsePositive(pitchXText, out pitchX) || !TryParsePositive(pitchYText, out pitchY)))
            {
                validationError = "Inserisci passi X e Y maggiori di zero.";
                return false;
            }

            // The bounding box of one element: a horizontal slot is wide and a vertical slot is
            // tall. Circles and squares are elementSize on both axes.
            double elementWidth = elementKind == TemplateElementKind.HorizontalSlot ? slotLength : elementSize;
            double elementHeight = elementKind == TemplateElementKind.VerticalSlot ? slotLength : elementSize;
            double cellX = ResolveTemplatePitch(width, marginX, columns, pitchX, useManualPitch);
            double cellY = ResolveTemplatePitch(height, marginY, rows, pitchY, useManualPitch);
            // The right edge of the last element is its centre plus half its width. With a first
            // centre at 10 mm, pitch 20 mm, 3 columns and an 8 mm element, that gives 10 + 2 × 20
            // + 4 = 54, which must not exceed the width.
            double lastRight = ResolveTemplateFirstCenter(width, marginX, columns, useManualPitch) + (columns - 1) * cellX + elementWidth / 2d;
            double lastBottom = ResolveTemplateFirstCenter(height, marginY, rows, useManualPitch) + (rows - 1) * cellY + elementHeight / 2d;
            // && binds tighter than ||. The element-to-pitch test is skipped only for a manual
            // pitch with a single column (or row), where no neighbour can overlap. For example, a
            // manual pitch of 10 with a 12 mm element is refused for 3 columns but allowed for 1,
            // as long as the last edge stays on the sheet.
            if ((columns > 1 || !useManualPitch) && elementWidth > cellX || (rows > 1 || !useManualPitch) && elementHeight > cellY || lastRight > width || lastBottom > height)
            {
                validationError = "Gli elementi non entrano nella dima: riduci misura, righe o colonne, oppure aumenta la dima.";
                return false;
            }

            settings = new TemplateGeneratorSettings(width, height, cornerRadius, elementSize, slotLength, columns, rows, marginX, marginY, pitchX, pitchY, useManualPitch, elementKind);
            return true;
        }

        /// <summary>
        /// Reads the ruler fields. A disabled ruler always reads; an enabled one needs a font size
        /// and an edge offset that leaves it on the template.
        /// </summary>
        private static bool TryReadTemplateRulerSettings(bool enabled, string edgeOffsetText, string fontSizeText, bool showMinorTicks, bool showNumbers, TemplateRulerCorner corner, TemplateRulerOrientation orientation, TemplateRulerUnit unit, TemplateRulerMarkMode markMode, TemplateGeneratorSettings templateSettings, out TemplateRulerSettings rulerSettings, out string validationError)
        {
            // The failure value is a disabled ruler with zero offset and size, but it keeps the
            // checkbox and combo choices. A disabled ruler therefore still carries what the user
            // picked.
            rulerSettings = new TemplateRulerSettings(false, 0, 0, showMinorTicks, showNumbers, corner, orientation, unit, markMode);
            validationError = string.Empty;
            if (!enabled)
            {
                return true;
            }

            if (!TryParseNonNegative(edgeOffsetText, out double edgeOffset) || !TryParsePositive(fontSizeText, out double fontSize))
            {
                validationError = "Distanza dal bordo e dimensione dei numeri del righello devono essere valide.";
                return false;
            }

            // The offset must leave the ruler inside the template on both sides. On a 100 × 60 mm
            // template, an offset of 30 (60 ≥ 60) is refused and 29 passes.
            if (edgeOffset * 2d >= Math.Min(templateSettings.Width, templateSettings.Height))
            {
                validationError = "Il righello uscirebbe dalla dima: riduci la distanza dal bordo.";
                return false;
            }

            rulerSettings = new TemplateRulerSettings(true, edgeOffset, fontSize, showMinorTicks, showNumbers, corner, orientation, unit, markMode);
            return true;
        }

        private sealed partial class TagGeneratorDialogContext
        {
            public ComboBox textAlignmentCombo;
            public TextBox widthBox;
            public TextBox heightBox;
            public TextBox radiusBox;
            public TextBox textBox;
            public TextBox secondaryTextBox;
            public TextBox fontSizeBox;
            public TextBox secondaryFontSizeBox;
            public TextBox lineGapBox;
            public TextBox textMarginBox;
            public TextBox textOffsetBox;
            public ComboBox fontCombo;
            public CheckBox boldCheck;
            public TextBox holeDiameterBox;
            public TextBox holeSlotLengthBox;
            public TextBox holeOffsetBox;
            public TextBox columnsBox;
            public TextBox rowsBox;
            public TextBox gapXBox;
            public TextBox gapYBox;
            public ComboBox shapeCombo;
            public ComboBox holeSideCombo;
            public CheckBox innerFrameCheck;
            public TextBox innerFrameInsetBox;
            public Grid radiusRow;
            public Grid textOffsetRow;
            public Grid secondaryTextRow;
            public Grid secondaryFontRow;
            public Grid lineGapRow;
            public Grid innerFrameInsetRow;
            public ComboBox holeLayoutCombo;
            public ComboBox holeKindCombo;
            public Grid holeKindRow;
            public Grid holeDiameterRow;
            public Grid holeSlotLengthRow;
            public Grid holeOffsetRow;
            public Grid holeSideRow;
            public TextBlock validationText;
            public TextBlock previewInfo;
            public Canvas previewCanvas;
            public MainWindow owner;
            public Window dialog;
            public Grid body;
            public ScrollViewer controlsScroll;
            public Border previewBorder;
            public CheckBox centerCheck;

            /// <summary>
            /// Index 0 is Left and index 2 is Right. Any other index, including no selection, gives
            /// Center.
            /// </summary>
            /// <summary>
            /// Index 0 and any unexpected index give None.
            /// </summary>
            internal TagHoleLayout GetSelectedTagHoleLayout()
            {
                return holeLayoutCombo.SelectedIndex switch
                {
                    1 => TagHoleLayout.Single,
                    2 => TagHoleLayout.TwoHorizontal,
                    3 => TagHoleLayout.TwoVertical,
                    4 => TagHoleLayout.FourCorners,
                    _ => TagHoleLayout.None,
                };
            }

            /// <summary>
            /// Index 0, no selection (-1) and any other unmapped index all give a round hole.
            /// </summary>
            internal TagHoleKind GetSelectedTagHoleKind()
            {
                return holeKindCombo.SelectedIndex switch
                {
                    1 => TagHoleKind.HorizontalSlot,
                    2 => TagHoleKind.VerticalSlot,
                    _ => TagHoleKind.Circle,
                };
            }

            internal TagTextAlignment GetSelectedTagTextAlignment()
            {
                return textAlignmentCombo.SelectedIndex switch
                {
                    0 => TagTextAlignment.Left,
                    2 => TagTextAlignment.Right,
                    _ => TagTextAlignment.Center,
                };
            }

            internal bool TryReadTagSettings(out TagGeneratorSettings settings, out string validationError)
            {
                // When the font combo has no string selection the name falls back to Segoe UI
                // here, and the static reader repeats that fallback for a blank name. Shape and
                // hole-side indexes are clamped there, not here.
                return TryReadTagGeneratorSettings(widthBox.Text, heightBox.Text, radiusBox.Text, textBox.Text, secondaryTextBox.Text, fontSizeBox.Text, secondaryFontSizeBox.Text, lineGapBox.Text, textMarginBox.Text, textOffsetBox.Text, fontCombo.SelectedItem as string ?? "Segoe UI", boldCheck.IsChecked == true, holeDiameterBox.Text, holeSlotLengthBox.Text, holeOffsetBox.Text, columnsBox.Text, rowsBox.Text, gapXBox.Text, gapYBox.Text, shapeCombo.SelectedIndex, holeSideCombo.SelectedIndex, GetSelectedTagHoleLayout(), GetSelectedTagHoleKind(), GetSelectedTagTextAlignment(), innerFrameCheck.IsChecked == true, innerFrameInsetBox.Text, out settings, out validationError);
            }

            /// <summary>
            /// Shows only the rows that the current shape, text and hole choices use. For the
            /// text-outline shape it also restricts the hole choices to none or a single round
            /// hole.
            /// </summary>
            internal void UpdateTagRowVisibility()
            {
                bool isTextOutline = shapeCombo.SelectedIndex == 4;
                bool hasRoundedCorners = shapeCombo.SelectedIndex == 1;
                // The second line's size and gap rows appear only once that line has non-blank
                // text. Its own text row stays visible for every shape except the outline.
                bool showsSecondLine = !string.IsNullOrWhiteSpace(secondaryTextBox.Text) && !isTextOutline;
                bool hasHoles = GetSelectedTagHoleLayout() != TagHoleLayout.None;
                bool isSingleHole = GetSelectedTagHoleLayout() == TagHoleLayout.Single;
                bool isSlotHole = GetSelectedTagHoleKind() != TagHoleKind.Circle;
                radiusRow.Visibility = (hasRoundedCorners ? Visibility.Visible : Visibility.Collapsed);
                textOffsetRow.Visibility = (isTextOutline ? Visibility.Visible : Visibility.Collapsed);
                secondaryTextRow.Visibility = (isTextOutline ? Visibility.Collapsed : Visibility.Visible);
                secondaryFontRow.Visibility = (showsSecondLine ? Visibility.Visible : Visibility.Collapsed);
                lineGapRow.Visibility = (showsSecondLine ? Visibility.Visible : Visibility.Collapsed);
                innerFrameCheck.IsEnabled = !isTextOutline;
                // The inset row needs the box ticked and a shape other than the outline. On the
                // outline the checkbox is disabled as well.
                innerFrameInsetRow.Visibility = ((innerFrameCheck.IsChecked == true && !isTextOutline) ? Visibility.Visible : Visibility.Collapsed);
                if (isTextOutline)
                {
                    // On the outline shape only "none" (0) and "single" (1) are kept, so two- or
                    // four-hole layouts fall back to a single hole.
                    if (holeLayoutCombo.SelectedIndex > 1)
                    {
                        holeLayoutCombo.SelectedIndex = 1;
                    }
                    if (holeKindCombo.SelectedIndex != 0)
                    {
                        holeKindCombo.SelectedIndex = 0;
                    }
                }
                // The hole flags are computed again because the forced selections above can change
                // the layout and kind.
                hasHoles = GetSelectedTagHoleLayout() != TagHoleLayout.None;
                isSingleHole = GetSelectedTagHoleLayout() == TagHoleLayout.Single;
                isSlotHole = GetSelectedTagHoleKind() != TagHoleKind.Circle;
                holeKindRow.Visibility = (hasHoles ? Visibility.Visible : Visibility.Collapsed);
                holeDiameterRow.Visibility = (hasHoles ? Visibility.Visible : Visibility.Collapsed);
                holeSlotLengthRow.Visibility = ((hasHoles && isSlotHole) ? Visibility.Visible : Visibility.Collapsed);
                holeOffsetRow.Visibility = (hasHoles ? Visibility.Visible : Visibility.Collapsed);
                holeSideRow.Visibility = ((hasHoles && isSingleHole) ? Visibility.Visible : Visibility.Collapsed);
                // On the outline shape the layout combo stays usable only while it is at none or
                // single, which the forcing above ensures, so the user can still switch between
                // those two. The kind combo is locked to a round hole.
                holeLayoutCombo.IsEnabled = (!isTextOutline || holeLayoutCombo.SelectedIndex <= 1);
                holeKindCombo.IsEnabled = !isTextOutline;
            }

            internal void UpdateTagPreview()
            {
                // UpdateTagRowVisibility runs first so any forced hole selections for shape 4 are in place before the
                // settings are read.
                UpdateTagRowVisibility();
                if (!TryReadTagSettings(out var settings, out var validationError))
                {
                    // On invalid input the message goes both to the text under the controls and
                    // onto the canvas, and the summary asks for corrections. No partial preview is
                    // drawn.
                    validationText.Text = validationError ?? string.Empty;
                    previewInfo.Text = Loc.T("Correggi i parametri per aggiornare l'anteprima.");
                    DrawTagGeneratorPreviewError(previewCanvas, validationError ?? "Parametri non validi");
                    return;
                }
                validationText.Text = string.Empty;
                owner.DrawTagGeneratorPreview(previewCanvas, settings);
                // The full grid size is the pieces plus the gaps between them. For example, 3
                // columns of 50 mm with a 5 mm gap give 3 × 50 + 2 × 5 = 160 mm. Math.Max keeps
                // the gap count at zero when there is one column.
                double layoutWidth = settings.Columns * settings.Width + Math.Max(0, settings.Columns - 1) * settings.GapX;
                double layoutHeight = settings.Rows * settings.Height + Math.Max(0, settings.Rows - 1) * settings.GapY;
                int holeCount = GetTagHoleCount(settings.HoleLayout);
                int textLineCount = ((!string.IsNullOrWhiteSpace(settings.Text)) ? 1 : 0);
                // The second text line never counts on shape 4, matching UpdateTagRowVisibility, which hides that row
                // for this shape.
                if (!string.IsNullOrWhiteSpace(settings.SecondaryText) && settings.ShapeIndex != 4)
                {
                    textLineCount++;
                }
                // One object for the piece itself, plus its holes and text lines. For example, a
                // single hole and two lines give 1 + 1 + 2 = 4, an inner frame makes it 5, and a 3
                // × 2 grid makes 30.
                int objectsPerPiece = 1 + holeCount + textLineCount;
                // The inner frame is counted only off the outline shape, the same rule that hides
                // its inset row.
                int innerFrameCount = ((settings.InnerFrameEnabled && settings.ShapeIndex != 4) ? 1 : 0);
                int objectCount = (objectsPerPiece + innerFrameCount) * settings.Columns * settings.Rows;
                var (machineWidth, machineHeight) = owner.GetConfiguredMachineArea();
                // The layout must fit inside the machine area minus 10 mm on each axis. On a 300 ×
                // 200 mm area that means at most 290 × 190 mm. The same margin is used in OnTagGenerateClick, so
                // the preview warning matches the hard refusal there.
                string machineAreaText = ((layoutWidth <= machineWidth - 10.0 && layoutHeight <= machineHeight - 10.0) ? Loc.F("Direct.035", $"Area macchina: OK ({Fmt(machineWidth)} × {Fmt(machineHeight)} mm)") : Loc.F("Direct.036", $"Attenzione: disposizione {Fmt(layoutWidth)} × {Fmt(layoutHeight)} mm, area macchina {Fmt(machineWidth)} × {Fmt(machineHeight)} mm"));
                // Round holes are described by diameter and slots by width × height. With no holes
                // a fixed localized text is used.
                string holeText = ((settings.HoleLayout != TagHoleLayout.None) ? Loc.F("Dynamic.062", $"{holeCount} {((settings.HoleKind == TagHoleKind.Circle) ? string.Concat("fori Ø ", Fmt(settings.HoleDiameter)) : string.Concat("asole ", Fmt(settings.HoleWidth), " × ", Fmt(settings.HoleHeight)))} mm per pezzo") : Loc.K("Direct.037"));
                previewInfo.Text = Loc.F("Direct.038", $"{settings.Columns} × {settings.Rows} · {settings.ShapeLabel.ToLowerInvariant()} {Fmt(settings.Width)} × {Fmt(settings.Height)} mm · {holeText} · {objectCount} oggetti. {machineAreaText}.");
            }

            /// <summary>
            /// Switches the body grid between two arrangements. A narrow dialog stacks the controls
            /// above the preview, and a wide one puts them side by side. body must have at least
            /// two column and two row definitions.
            /// </summary>
            internal void ApplyTagDialogLayout()
            {
                // Before the first layout pass ActualWidth is 0, so the declared Width is used
                // instead.
                double dialogWidth = ((dialog.ActualWidth > 0.0) ? dialog.ActualWidth : dialog.Width);
                if (dialogWidth < 820.0)
                {
                    body.ColumnDefinitions[0].Width = new GridLength(1.0, GridUnitType.Star);
                    body.ColumnDefinitions[1].Width = new GridLength(0.0);
                    body.RowDefinitions[0].Height = GridLength.Auto;
                    body.RowDefinitions[1].Height = new GridLength(1.0, GridUnitType.Star);
                    Grid.SetColumn(controlsScroll, 0);
                    Grid.SetColumnSpan(controlsScroll, 2);
                    Grid.SetRow(controlsScroll, 0);
                    controlsScroll.Margin = new Thickness(0.0, 0.0, 0.0, 12.0);
                    // The controls take 45% of the dialog height, kept between 220 and 330 px. A
                    // 600 px dialog gives 270, a 900 px dialog gives 330. A dialog that is not
                    // laid out yet has ActualHeight 0 and gets 220.
                    controlsScroll.MaxHeight = Math.Max(220.0, Math.Min(330.0, dialog.ActualHeight * 0.45));
                    Grid.SetColumn(previewBorder, 0);
                    Grid.SetColumnSpan(previewBorder, 2);
                    Grid.SetRow(previewBorder, 1);
                }
                else
                {
                    // The wide arrangement gives the controls a fixed 390 px column, and the
                    // preview takes the rest. The second row collapses to zero, and the height cap
                    // is lifted.
                    body.ColumnDefinitions[0].Width = new GridLength(390);
                    body.ColumnDefinitions[1].Width = new GridLength(1.0, GridUnitType.Star);
                    body.RowDefinitions[0].Height = new GridLength(1.0, GridUnitType.Star);
                    body.RowDefinitions[1].Height = new GridLength(0.0);
                    Grid.SetColumn(controlsScroll, 0);
                    Grid.SetColumnSpan(controlsScroll, 1);
                    Grid.SetRow(controlsScroll, 0);
                    controlsScroll.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
                    controlsScroll.MaxHeight = double.PositiveInfinity;
                    Grid.SetColumn(previewBorder, 1);
                    Grid.SetColumnSpan(previewBorder, 1);
                    Grid.SetRow(previewBorder, 0);
                }
            }

            /// <summary>
            /// This handler and the ones below redraw the whole preview on any change. That
            /// includes row visibility, validation, canvas and summary, so the preview always
            /// follows the latest field values.
            /// </summary>
            internal void OnTagParameterTextChanged(object a, TextChangedEventArgs b)
            {
                UpdateTagPreview();
            }

            internal void OnTagShapeSelectionChanged(object a, SelectionChangedEventArgs b)
            {
                UpdateTagPreview();
            }

            internal void OnTagFontSelectionChanged(object a, SelectionChangedEventArgs b)
            {
                UpdateTagPreview();
            }

            internal void OnTagBoldChecked(object a, RoutedEventArgs b)
            {
                UpdateTagPreview();
            }

            internal void OnTagBoldUnchecked(object a, RoutedEventArgs b)
            {
                UpdateTagPreview();
            }

            internal void OnTagTextAlignmentSelectionChanged(object a, SelectionChangedEventArgs b)
            {
                UpdateTagPreview();
            }

            internal void OnTagHoleLayoutSelectionChanged(object a, SelectionChangedEventArgs b)
            {
                UpdateTagPreview();
            }

            internal void OnTagHoleKindSelectionChanged(object a, SelectionChangedEventArgs b)
            {
                UpdateTagPreview();
            }

            internal void OnTagHoleSideSelectionChanged(object a, SelectionChangedEventArgs b)
            {
                UpdateTagPreview();
            }

            internal void OnTagInnerFrameChecked(object a, RoutedEventArgs b)
            {
                UpdateTagPreview();
            }

            internal void OnTagInnerFrameUnchecked(object a, RoutedEventArgs b)
            {
                UpdateTagPreview();
            }

            internal void OnTagPreviewSizeChanged(object a, SizeChangedEventArgs b)
            {
                UpdateTagPreview();
            }

            /// <summary>
            /// The dialog is rearranged first and then redrawn, so a resize across the 820 px
            /// threshold is handled here.
            /// </summary>
            internal void OnTagDialogSizeChanged(object a, SizeChangedEventArgs b)
            {
                ApplyTagDialogLayout();
                UpdateTagPreview();
            }

            /// <summary>
            /// For a dialog opened with ShowDialog, setting DialogResult closes it and returns
            /// false to the caller.
            /// </summary>
            internal void OnTagCancelClick(object a, RoutedEventArgs b)
            {
                dialog.DialogResult = false;
            }

            internal void OnTagGenerateClick(object a, RoutedEventArgs b)
            {
                // The fields are read again here instead of relying on the last preview, so
                // whatever is on screen at click time is what gets generated.
                if (!TryReadTagSettings(out var settings, out var validationError))
                {
                    Mitania.Localization.LocalizedMessageBox.Show(validationError ?? "Controlla i parametri della targhetta.", "Generatore targhette e portachiavi", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                List<WorkspaceItem> items = owner.CreateTagGeneratorItems(settings);
                if (items.Count == 0)
                {
                    Mitania.Localization.LocalizedMessageBox.Show("Il generatore non ha prodotto elementi validi.", "Generatore targhette e portachiavi", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                // The check uses the bounds of the items actually built, which can differ from the
                // grid estimate in UpdateTagPreview.
                Rect generatedItemsBounds = owner.GetGeneratedItemsBounds(items);
                var (machineWidth, machineHeight) = owner.GetConfiguredMachineArea();
                // This check uses the bounds of the items actually generated, not the estimate
                // from UpdateTagPreview. The 10 mm margin is the same one the preview uses.
                if (generatedItemsBounds.Width > machineWidth - 10.0 || generatedItemsBounds.Height > machineHeight - 10.0)
                {
                    Mitania.Localization.LocalizedMessageBox.Show(Loc.F("Dynamic.063", $"Le targhette non entrano nell'area macchina configurata.\n\nIngombro generato: {Fmt(generatedItemsBounds.Width)} × {Fmt(generatedItemsBounds.Height)} mm\nArea macchina: {Fmt(machineWidth)} × {Fmt(machineHeight)} mm\n\nRiduci misure, copie o distanze."), "Generatore targhette e portachiavi", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                if (centerCheck.IsChecked == true)
                {
                    // Centres the batch on the machine area, with at least 5 mm from the origin.
                    // For a 300 mm wide area and 160 mm of items, offsetX is 70. At the 290 mm
                    // limit it is exactly 5.
                    double offsetX = Math.Max(5.0, (machineWidth - generatedItemsBounds.Width) / 2.0);
                    double offsetY = Math.Max(5.0, (machineHeight - generatedItemsBounds.Height) / 2.0);
                    // Subtracting the bounds' left and top edges moves the batch's corner to the
                    // offset. Items whose bounds start at 12 mm and must land at 70 mm shift by
                    // 58.
                    ShiftGeneratedItems(items, offsetX - generatedItemsBounds.Left, offsetY - generatedItemsBounds.Top);
                }
                else
                {
                    // Without centring, the batch's top-left corner goes to 5 mm, 5 mm.
                    ShiftGeneratedItems(items, 5.0 - generatedItemsBounds.Left, 5.0 - generatedItemsBounds.Top);
                }
                // The undo state is saved once, before any item is added, so the saved state is
                // the workspace as it was before generation.
                owner.SaveStateForUndo("TagGenerator_Click");
                foreach (WorkspaceItem generatedItem in items)
                {
                    owner.AddWorkspaceItem(generatedItem, true, true);
                }
                // items is never empty here, because the empty case returned earlier.
                owner.SelectItem(items[0]);
                // The dialog closes with true only after all items are added and the first one is
                // selected. The status text is set afterwards.
                dialog.DialogResult = true;
                owner.UpdateStatus(Loc.F("FinalDynamic.066", $"Targhette / portachiavi generati: {settings.Columns} × {settings.Rows}, formato {Fmt(settings.Width)} × {Fmt(settings.Height)} mm."));
            }

            internal void OnTagDialogLoaded(object a, RoutedEventArgs b)
            {
                // By the time Loaded fires the window has its size, so the layout choice and first
                // preview use real dimensions.
                ApplyTagDialogLayout();
                UpdateTagPreview();
            }
        }

        private sealed partial class TemplateGeneratorDialogContext
        {
            public ComboBox elementKindCombo;

            public ComboBox borderCombo;

            public ComboBox centerMarksCombo;

            public ComboBox rulerCornerCombo;

            public ComboBox rulerOrientationCombo;

            public ComboBox rulerUnitCombo;

            public ComboBox rulerMarkModeCombo;

            public TextBox widthBox;

            public TextBox heightBox;

            public TextBox cornerRadiusBox;

            public TextBox elementSizeBox;

            public TextBox slotLengthBox;

            public TextBox columnsBox;

            public TextBox rowsBox;

            public TextBox marginXBox;

            public TextBox marginYBox;

            public TextBox pitchXBox;

            public TextBox pitchYBox;

            public ComboBox spacingCombo;

            public CheckBox rulerEnabledCheck;

            public TextBox rulerOffsetBox;

            public TextBox rulerFontSizeBox;

            public CheckBox rulerMinorTicksCheck;

            public CheckBox rulerNumbersCheck;

            public Grid slotLengthRow;

            public StackPanel rulerOptionsPanel;

            public Grid rulerFontSizeRow;

            public Grid elementSizeRow;

            public Grid pitchXRow;

            public Grid pitchYRow;

            public TextBlock validationText;

            public TextBlock previewInfo;

            public Canvas previewCanvas;

            public CheckBox centerAxesCheck;

            public MainWindow owner;

            public Window dialog;

            public Grid body;

            public ScrollViewer controlsScroll;

            public Border previewBorder;

            public CheckBox centerCheck;

            public TextChangedEventHandler parameterTextChangedHandler;

            /// <summary>
            /// Index 0, no selection and any unmapped index give a round hole.
            /// </summary>
            internal TemplateElementKind GetSelectedTemplateElementKind()
            {
                return elementKindCombo.SelectedIndex switch
                {
                    1 => TemplateElementKind.Square,
                    2 => TemplateElementKind.HorizontalSlot,
                    3 => TemplateElementKind.VerticalSlot,
                    _ => TemplateElementKind.Circle,
                };
            }

            /// <summary>
            /// The border defaults to Cut. Only indexes 1 and 2 select a guide line or no border.
            /// </summary>
            internal TemplateBorderMode GetSelectedTemplateBorderMode()
            {
                return borderCombo.SelectedIndex switch
                {
                    1 => TemplateBorderMode.Guide,
                    2 => TemplateBorderMode.None,
                    _ => TemplateBorderMode.Cut,
                };
            }

            /// <summary>
            /// Centre marks default to none for index 0 and any unmapped index.
            /// </summary>
            internal TemplateCenterMarkMode GetSelectedTemplateCenterMarkMode()
            {
                return centerMarksCombo.SelectedIndex switch
                {
                    1 => TemplateCenterMarkMode.Guide,
                    2 => TemplateCenterMarkMode.Engrave,
                    _ => TemplateCenterMarkMode.None,
                };
            }

            internal TemplateRulerCorner GetSelectedTemplateRulerCorner()
            {
                return rulerCornerCombo.SelectedIndex switch
                {
                    1 => TemplateRulerCorner.TopRight,
                    2 => TemplateRulerCorner.BottomLeft,
                    3 => TemplateRulerCorner.BottomRight,
                    _ => TemplateRulerCorner.TopLeft,
                };
            }

            internal TemplateRulerOrientation GetSelectedTemplateRulerOrientation()
            {
                return rulerOrientationCombo.SelectedIndex switch
                {
                    1 => TemplateRulerOrientation.Vertical,
                    2 => TemplateRulerOrientation.Both,
                    _ => TemplateRulerOrientation.Horizontal,
                };
            }

            internal TemplateRulerUnit GetSelectedTemplateRulerUnit()
            {
                return rulerUnitCombo.SelectedIndex switch
                {
                    1 => TemplateRulerUnit.Centimeters,
                    2 => TemplateRulerUnit.Inches,
                    _ => TemplateRulerUnit.Millimeters,
                };
            }

            /// <summary>
            /// Only index 1 gives guide marks. Every other index, including no selection, engraves
            /// the ruler.
            /// </summary>
            internal TemplateRulerMarkMode GetSelectedTemplateRulerMarkMode()
            {
                if (rulerMarkModeCombo.SelectedIndex != 1)
                {
                    return TemplateRulerMarkMode.Engrave;
                }
                return TemplateRulerMarkMode.Guide;
            }

            internal bool TryReadTemplateSettings(out TemplateGeneratorSettings settings, out string validationError)
            {
                // Spacing index 1 means manual pitch. Any other index, including no selection,
                // uses automatic spacing.
                return TryReadTemplateGeneratorSettings(widthBox.Text, heightBox.Text, cornerRadiusBox.Text, elementSizeBox.Text, slotLengthBox.Text, columnsBox.Text, rowsBox.Text, marginXBox.Text, marginYBox.Text, pitchXBox.Text, pitchYBox.Text, spacingCombo.SelectedIndex == 1, GetSelectedTemplateElementKind(), out settings, out validationError);
            }

            internal bool TryReadRulerSettings(TemplateGeneratorSettings templateSettings, out TemplateRulerSettings rulerSettings, out string validationError)
            {
                // The template settings are passed in so that the ruler's edge offset is checked
                // against the template's width and height.
                return TryReadTemplateRulerSettings(rulerEnabledCheck.IsChecked == true, rulerOffsetBox.Text, rulerFontSizeBox.Text, rulerMinorTicksCheck.IsChecked == true, rulerNumbersCheck.IsChecked == true, GetSelectedTemplateRulerCorner(), GetSelectedTemplateRulerOrientation(), GetSelectedTemplateRulerUnit(), GetSelectedTemplateRulerMarkMode(), templateSettings, out rulerSettings, out validationError);
            }

            internal void UpdateTemplateRowVisibility()
            {
                TemplateElementKind templateElementKind = GetSelectedTemplateElementKind();
                bool isSlotElement = templateElementKind == TemplateElementKind.HorizontalSlot || templateElementKind == TemplateElementKind.VerticalSlot;
                slotLengthRow.Visibility = (isSlotElement ? Visibility.Visible : Visibility.Collapsed);
                rulerOptionsPanel.Visibility = ((rulerEnabledCheck.IsChecked == true) ? Visibility.Visible : Visibility.Collapsed);
                rulerFontSizeRow.Visibility = ((rulerNumbersCheck.IsChecked == true) ? Visibility.Visible : Visibility.Collapsed);
                // The size field's label follows the element kind, since that one value is a slot
                // width, a square side or a diameter. If the row has no TextBlock, the label is
                // left as it is.
                if (elementSizeRow.Children.OfType<TextBlock>().FirstOrDefault() is TextBlock textBlock)
                {
                    textBlock.Text = templateElementKind switch
                    {
                        TemplateElementKind.HorizontalSlot or TemplateElementKind.VerticalSlot => "Larghezza asola",
                        TemplateElementKind.Square => "Lato foro",
                        _ => "Diametro foro",
                    };
                }
                // The pitch fields are shown only for manual spacing, matching the reader, which
                // parses them only in that case.
                bool usesManualPitch = spacingCombo.SelectedIndex == 1;
                pitchXRow.Visibility = (usesManualPitch ? Visibility.Visible : Visibility.Collapsed);
                pitchYRow.Visibility = (usesManualPitch ? Visibility.Visible : Visibility.Collapsed);
            }

            internal void UpdateTemplatePreview()
            {
                UpdateTemplateRowVisibility();
                // The template is validated first. Its error is shown and the ruler is never read,
                // because the ruler check needs valid template dimensions.
                if (!TryReadTemplateSettings(out var settings, out var validationError))
                {
                    validationText.Text = validationError ?? string.Empty;
                    previewInfo.Text = Loc.T("Correggi i parametri per aggiornare l'anteprima.");
                    DrawTemplatePreviewError(previewCanvas, validationError ?? "Parametri non validi");
                    return;
                }
                if (!TryReadRulerSettings(settings, out var rulerSettings, out var rulerValidationError))
                {
                    validationText.Text = rulerValidationError ?? string.Empty;
                    previewInfo.Text = Loc.T("Correggi i parametri del righello per aggiornare l'anteprima.");
                    DrawTemplatePreviewError(previewCanvas, rulerValidationError ?? "Parametri righello non validi");
                    return;
                }
                validationText.Text = string.Empty;
                TemplateBorderMode borderMode = GetSelectedTemplateBorderMode();
                TemplateCenterMarkMode centerMarksMode = GetSelectedTemplateCenterMarkMode();
                DrawTemplateGeneratorPreview(previewCanvas, settings, borderMode, centerMarksMode, centerAxesCheck.IsChecked == true, rulerSettings);
                // The pitches are resolved the same way as during validation, so the summary shows
                // the spacing the check accepted.
                double pitchX = ResolveTemplatePitch(settings.Width, settings.MarginX, settings.Columns, settings.PitchX, settings.UseManualPitch);
                double pitchY = ResolveTemplatePitch(settings.Height, settings.MarginY, settings.Rows, settings.PitchY, settings.UseManualPitch);
                int elementCount = settings.Columns * settings.Rows;
                // The count is the border (unless set to none) plus one object per element. For a
                // 4 × 3 grid with a cut border, that is 13 before marks.
                int objectCount = ((borderMode != TemplateBorderMode.None) ? 1 : 0) + elementCount;
                if (centerMarksMode != TemplateCenterMarkMode.None)
                {
                    // Centre marks add two objects per element. The 4 × 3 example gains 24, and
                    // the centre axes below add 2 more, for 39 before ruler items.
                    objectCount += elementCount * 2;
                }
                if (centerAxesCheck.IsChecked == true)
                {
                    objectCount += 2;
                }
                GetTemplateRulerItemCounts(settings, rulerSettings, out var majorCount, out var labelCount, out var minorCount);
                objectCount += majorCount + labelCount + minorCount;
                // A single column or row has no pitch, so a dash is shown instead of a number.
                string pitchXText = ((settings.Columns > 1) ? Fmt(pitchX) : "-");
                string pitchYText = ((settings.Rows > 1) ? Fmt(pitchY) : "-");
                string elementText = settings.ElementKind switch
                {
                    TemplateElementKind.Square => "quadrati " + Fmt(settings.ElementSize) + " mm",
                    TemplateElementKind.HorizontalSlot => $"asole H {Fmt(settings.SlotLength)} × {Fmt(settings.ElementSize)} mm",
                    TemplateElementKind.VerticalSlot => $"asole V {Fmt(settings.ElementSize)} × {Fmt(settings.SlotLength)} mm",
                    _ => "fori Ø " + Fmt(settings.ElementSize) + " mm",
                };
                var (machineWidth, machineHeight) = owner.GetConfiguredMachineArea();
                // Unlike the tag dialog, this compares the sheet size itself against the machine
                // area minus 10 mm on each axis.
                string machineAreaText = ((settings.Width <= machineWidth - 10.0 && settings.Height <= machineHeight - 10.0) ? Loc.F("Direct.035", $"Area macchina: OK ({Fmt(machineWidth)} × {Fmt(machineHeight)} mm)") : Loc.F("Direct.039", $"Attenzione: supera l'area utile della macchina ({Fmt(machineWidth)} × {Fmt(machineHeight)} mm)"));
                // Ruler details are added only for an enabled ruler, and the number count only
                // when numbers are shown.
                string rulerText = (rulerSettings.Enabled ? Loc.F("Direct.040", $" · righello {GetTemplateRulerUnitShortLabel(rulerSettings.Unit)} ({majorCount} tacche{(rulerSettings.ShowNumbers ? Loc.F("Direct.041", $", {labelCount} numeri") : string.Empty)})") : string.Empty);
                previewInfo.Text = Loc.F("Direct.042", $"{settings.Columns} × {settings.Rows} {elementText} · passo {pitchXText} × {pitchYText} mm · dima {Fmt(settings.Width)} × {Fmt(settings.Height)} mm · {objectCount} oggetti{rulerText}. {machineAreaText}.");
            }
        }
    }
}
