/*
 * Turns a filtered event archive into a landscape PDF table with MigraDoc and PdfSharp. Export
 * builds a Document through CreateDocument, which sets page setup and styles and then calls
 * WriteArchive. WriteArchive writes header paragraphs with the address, read time, period and
 * filter. It then builds the table, where DefineColumns must run before WriteRows because it adds
 * the columns and the header row. The report ends with the total and a count for each selected
 * group.
 */
using System;
using System.Linq;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Pdf;
using Telmevio.Mitano432Tm.Configuration.ViewModel;
using Telmevio.Mitano852U4.Configuration.DataAccess;
using Colors = MigraDocCore.DocumentObjectModel.Colors;

namespace Telmevio.Mitano432Tm.Configuration.DataAccess
{
    public static class PdfExporter
    {
        public static void Export(string fileName, PdfReportData data)
        {
            Document pdfDocument = CreateDocument(data);
            // Passing true creates a Unicode renderer, so the Cyrillic text can be rendered.
            var pdfRenderer = new PdfDocumentRenderer(true)
            {
                Document = pdfDocument
            };
            // The PdfDocument only exists after RenderDocument, so rendering has to come before
            // Save.
            pdfRenderer.RenderDocument();
            pdfRenderer.PdfDocument.Save(fileName);
        }

        private static Document CreateDocument(PdfReportData data)
        {
            var document = new Document
            {
                UseCmykColor = true,
                Info =
                {
                    Title       = "Архив", 
                    Subject     = "Архив с контроллера Сова.",
                    Author      = "ООО \"Пример\""
                },
                DefaultPageSetup =
                {
                    Orientation = Orientation.Landscape,
                    TopMargin = Unit.FromCentimeter(2),
                    BottomMargin = Unit.FromCentimeter(2),
                    LeftMargin = Unit.FromCentimeter(2),
                    RightMargin = Unit.FromCentimeter(2)
                }
            };

            // Sets the Normal style to Times New Roman 9 pt, which is the base for all paragraphs
            // and cells.
            DefineStyles(document);
            WriteArchive(document, data);
            return document;
        }

        private static void DefineStyles(Document document)
        {
            Style style = document.Styles["Normal"];
            style.Font.Name = "Times New Roman";
            style.Font.Size = 9;
        }

        private static void WriteArchive(Document document, PdfReportData data)
        {
            document.AddSection().AddParagraph($"Адрес контроллера: {data.ControllerAddress}");
            document.LastSection.AddParagraph($"Время выгрузки: {data.ReadTime}");
            // A null From shows "(нет)". A value at exactly 00:00:00 prints only its short date,
            // and any other time prints the full date and time.
            string from = data.From == null ? "(нет)" : (data.From.Value.TimeOfDay == TimeSpan.Zero ? data.From.Value.ToString("d") : data.From.ToString());
            // This span is 23:59:59. A To at that time counts as the whole day and prints only its
            // date; any other time prints in full.
            var spanForToday = TimeSpan.FromDays(1).Add(TimeSpan.FromSeconds(-1));
            string to = data.To == null ? "(нет)" : (data.To.Value.TimeOfDay == spanForToday ? data.To.Value.ToString("d") : data.To.Value.ToString());
            document.LastSection.AddParagraph($"Период: С {from} по {to}");
            var groupNames = data.Groups.Select(g => g.GetName()).ToArray();
            document.LastSection.AddParagraph($"Фильтр: {String.Join(", ", groupNames)}").Format.SpaceAfter = Unit.FromPoint(6);

            Table table = new Table
            {
                Borders =
                {
                    Width = 0.75
                },
                RightPadding = Unit.FromMillimeter(1),
                LeftPadding = Unit.FromMillimeter(1)
            };

            // PageHeight is used because the page is in landscape, so the long side becomes the
            // width. The side margins are then subtracted. For example, 29.7 cm minus 4 cm leaves
            // 25.7 cm for the table.
            DefineColumns(table, Unit.FromCentimeter(document.DefaultPageSetup.PageHeight.Centimeter - document.DefaultPageSetup.LeftMargin.Centimeter - document.DefaultPageSetup.RightMargin.Centimeter));
            // Rows are added after DefineColumns, so the header row stays at the top.
            WriteRows(table, data.Items);
            document.LastSection.Add(table);
            document.LastSection.AddParagraph($"Всего: {data.Items.Length}").Format.SpaceBefore = Unit.FromPoint(6);
            foreach (var group in data.Groups)
            {
                var copy = group;
                // Intersect keeps the item's own group order. Each item is therefore counted only
                // under its first group that is also in the filter. For example, an item in groups
                // A and B, with both selected, adds to A's count only.
                var groupCount = data.Items.Select(i => i.Groups.Intersect(data.Groups)).Where(i => i.Any() && i.First() == copy).Count();
                var name = group.GetName();
                // Capitalises the first letter. The name must not be empty, because name[0] is
                // read.
                var groupName = name[0].ToString().ToUpper() + name.Substring(1);
                document.LastSection.AddParagraph($"{groupName}: {groupCount}");
            }
        }

        /// <summary>
        /// Cells 0 to 15 follow the same order as the 16 columns in DefineColumns. Adding a cell
        /// without a matching column would break this match.
        /// </summary>
        private static void WriteRows(Table table, System.Collections.Generic.IEnumerable<ArchiveItemViewModel> archive)
        {
            foreach (ArchiveItemViewModel itemViewModel in archive)
            {
                Row row = table.AddRow();
                row.Cells[0].AddParagraph(itemViewModel.Index.ToString());
                row.Cells[1].AddParagraph(itemViewModel.RegisteredText);
                row.Cells[2].AddParagraph(itemViewModel.ObjectIndexText);
                row.Cells[3].AddParagraph(itemViewModel.EventName);
                row.Cells[4].AddParagraph(itemViewModel.ZoneOrUserText);
                row.Cells[5].AddParagraph(itemViewModel.Razdel);
                row.Cells[6].AddParagraph(itemViewModel.TransferredText);
                row.Cells[7].AddParagraph(itemViewModel.ChanelText);
                row.Cells[8].AddParagraph(itemViewModel.GsmSignalStrengthText);
                row.Cells[9].AddParagraph(itemViewModel.SignalQualityText);
                row.Cells[10].AddParagraph(itemViewModel.SupplyVoltageText);
                row.Cells[11].AddParagraph(itemViewModel.TamperStatus);
                row.Cells[12].AddParagraph(itemViewModel.Supply220VStatus);
                row.Cells[13].AddParagraph(itemViewModel.SupplyStatus);
                row.Cells[14].AddParagraph(itemViewModel.ControllerAddressText);
                row.Cells[15].AddParagraph(itemViewModel.RecordIndex.ToString());
            }
        }

        private static void DefineColumns(Table table, Unit width)
        {
            // Widths are in millimetres. Событие starts at 0 so the sum below includes only the
            // other columns.
            var columns = new[]
            {
                new ColumnDef { Width = 8.62, Alignment = ParagraphAlignment.Right, Name = "№№" },
                new ColumnDef { Width = 16, Alignment = ParagraphAlignment.Left, Name = "Время регис- трации"},
                new ColumnDef { Width = 12.31, Alignment = ParagraphAlignment.Right, Name = "Номер обьекта" },
                new ColumnDef { Width = 0, Alignment = ParagraphAlignment.Left, Name = "Событие" },
                new ColumnDef { Width = 12, Alignment = ParagraphAlignment.Right, Name = "Зона/ пользо- ватель" },
                new ColumnDef { Width = 10, Alignment = ParagraphAlignment.Right, Name = "Раздел" },
                new ColumnDef { Width = 16, Alignment = ParagraphAlignment.Left, Name = "Передано" },
                new ColumnDef { Width = 10, Alignment = ParagraphAlignment.Right, Name = "Канал пере- дачи" },
                new ColumnDef { Width = 13.05, Alignment = ParagraphAlignment.Right, Name = "Уровень сети, %" },
                new ColumnDef { Width = 14, Alignment = ParagraphAlignment.Right, Name = "Качество сигнала, %" },
                new ColumnDef { Width = 14, Alignment = ParagraphAlignment.Right, Name = "Напряже- ние пи- тания, В" },
                new ColumnDef { Width = 15, Alignment = ParagraphAlignment.Left, Name = "Контроль тампера" },
                new ColumnDef { Width = 15, Alignment = ParagraphAlignment.Left, Name = "Контроль сети 220В" },
                new ColumnDef { Width = 15, Alignment = ParagraphAlignment.Left, Name = "Контроль питания" },
                new ColumnDef { Width = 11, Alignment = ParagraphAlignment.Right, Name = "Адрес RS485" },
                new ColumnDef { Width = 10.83, Alignment = ParagraphAlignment.Right, Name = "№ записи" }
            };
            // The ref changes the struct inside the array. Without it, only a copy of the value
            // type would change.
            ref var messageColumn = ref columns[3];
            // Gives Событие the width that is left over. The other columns add up to 192.81 mm, so
            // a usable width of 257 mm leaves 64.19 mm.
            messageColumn.Width = width.Millimeter - columns.Select(d => d.Width).Aggregate((curr, next) => curr + next);
            foreach (var column in columns)
            {
                table.AddColumn(Unit.FromMillimeter(column.Width)).Format.Alignment = column.Alignment;
            }

            // The header row gets gray shading, and its titles are centred whatever the column
            // alignment is.
            Row headerRow = table.AddRow();
            headerRow.Shading.Color = Colors.LightGray;
            for(int i = 0; i < columns.Length; i++)
                headerRow.Cells[i].AddParagraph(columns[i].Name).Format.Alignment = ParagraphAlignment.Center;
        }

        private struct ColumnDef
        {
            public string Name;
            public double Width;
            public ParagraphAlignment Alignment;
        }
    }

    /// <summary>
    /// The constructor turns items and groups into arrays, so Items.Length and repeated loops in
    /// WriteArchive don't enumerate the sources again. A null sequence makes ToArray throw.
    /// </summary>
    public struct PdfReportData
    {
        public readonly int ControllerAddress;
        public readonly DateTime ReadTime;
        public readonly ArchiveItemViewModel[] Items;
        public readonly DateTime? From, To;
        public readonly EventTable.Group[] Groups;

        public PdfReportData(
            int controllerAddress, 
            DateTime readTime,
            System.Collections.Generic.IEnumerable<ArchiveItemViewModel> items,
            DateTime? from,
            DateTime? to,
            System.Collections.Generic.IEnumerable<EventTable.Group> groups)
        {
            this.ControllerAddress = controllerAddress;
            this.ReadTime = readTime;
            this.Items = items.ToArray();
            this.From = from;
            this.To = to;
            this.Groups = groups.ToArray();
        }
    }
}
