/*
 * Builds a landscape PDF report of archive records with MigraDocCore and writes it to a file
 * through PdfSharpCore. Export creates the document model, renders it and saves it. CreateDocument
 * sets up the page and fonts, then WriteArchive adds the header lines, a table and the per-group
 * totals. DefineColumns computes the column widths and adds a shaded header row, which must exist
 * before WriteRows appends one row for each item. All input arrives in a PdfReportData value,
 * whose arrays are filled once when it is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Pdf;
using Telmevio.MitanoKalancha.Configuration.ViewModel;
using EventTable = Telmevio.Mitano852U4.Configuration.DataAccess.EventTable;
using static Telmevio.Mitano852U4.Configuration.DataAccess.GroupExtensions;

namespace Telmevio.MitanoKalancha.Configuration.DataAccess
{
    /// <summary>
    /// An immutable snapshot of what goes into a report. The constructor turns items and groups
    /// into arrays, so WriteArchive can walk Items again for every group and always see the same
    /// records; a null sequence makes ToArray throw ArgumentNullException.
    /// </summary>
    public struct PdfReportData
    {
        public readonly int ControllerAddress;
        public readonly DateTime ReadTime;
        public readonly ArchiveItemViewModel[] Items;
        public readonly DateTime? From;
        public readonly DateTime? To;
        public readonly EventTable.Group[] Groups;

        public PdfReportData(int controllerAddress, DateTime readTime, IEnumerable<ArchiveItemViewModel> items, DateTime? from, DateTime? to, IEnumerable<EventTable.Group> groups)
        {
            ControllerAddress = controllerAddress;
            ReadTime = readTime;
            Items = items.ToArray();
            From = from;
            To = to;
            Groups = groups.ToArray();
        }
    }

    public static class PdfExporter
    {
        public static void Export(string fileName, PdfReportData data)
        {
            Document document = CreateDocument(data);

            // The true argument asks the renderer for Unicode text encoding.
            var renderer = new PdfDocumentRenderer(true)
            {
                Document = document
            };

            // Rendering is what fills renderer.PdfDocument, so it has to run before Save.
            renderer.RenderDocument();

            renderer.PdfDocument.Save(fileName);
        }

        private static Document CreateDocument(PdfReportData data)
        {
            // The page is landscape with 2 cm margins on every side, and these margins feed the
            // table width computed in WriteArchive.
            var document = new Document
            {
                UseCmykColor = true,
                Info =
                {
                    Title = "Архив",
                    Subject = "Архив с контроллера ИСТОК.",
                    Author = "ООО \"Примерсофт\""
                },
                DefaultPageSetup =
                {
                    Orientation = Orientation.Landscape,
                    TopMargin = Unit.FromCentimeter(2.0),
                    BottomMargin = Unit.FromCentimeter(2.0),
                    LeftMargin = Unit.FromCentimeter(2.0),
                    RightMargin = Unit.FromCentimeter(2.0)
                }
            };


            DefineStyles(document);
            WriteArchive(document, data);

            return document;
        }

        private static void DefineStyles(Document document)
        {
            // Changing the built-in Normal style sets 9 pt Times New Roman for every paragraph
            // that does not override it, including the table cells.
            Style style = document.Styles["Normal"];
            style.Font.Name = "Times New Roman";
            style.Font.Size = 9;
        }

        private static void WriteArchive(Document document, PdfReportData data)
        {
            // This is the only section created; every later addition goes through LastSection,
            // which refers to it.
            document.AddSection().AddParagraph(string.Format("Адрес контроллера: {0}", data.ControllerAddress));
            document.LastSection.AddParagraph(string.Format("Время выгрузки: {0}", data.ReadTime));
            // An unset From prints as the placeholder. A From at exactly midnight prints as the
            // short date alone, and any other time prints as a full date and time; for example,
            // 08:30 keeps its time.
            string from = data.From.HasValue ? data.From.Value.TimeOfDay == TimeSpan.Zero ? data.From.Value.ToString("d") : data.From.ToString() : "(нет)";
            // This is one day minus one second, i.e. 23:59:59. Only a To with exactly that time of
            // day, with no milliseconds, prints as a bare date.
            TimeSpan endOfDay = TimeSpan.FromDays(1).Add(TimeSpan.FromSeconds(-1));
            string to = data.To.HasValue ? data.To.Value.TimeOfDay == endOfDay ? data.To.Value.ToString("d") : data.To.ToString() : "(нет)";
            document.LastSection.AddParagraph(string.Format("Период: С {0} по {1}", from, to));
            var groups = data.Groups.Select(g => g.GetName()).ToArray();
            // The 6 pt space after the filter line separates it from the table that follows.
            document.LastSection.AddParagraph(string.Format("Фильтр: {0}", string.Join(", ", groups))).Format.SpaceAfter = Unit.FromPoint(6);

            Table table = new Table
            {
                Borders = { Width =  0.75},
                RightPadding = Unit.FromMillimeter(1),
                LeftPadding = Unit.FromMillimeter(1)
            };

            // The width is taken from PageHeight because landscape orientation swaps the page
            // dimensions, so the height becomes the horizontal size. With a 29.7 cm height and two
            // 2 cm margins this gives 25.7 cm.
            Unit tableWidth = Unit.FromCentimeter(document.DefaultPageSetup.PageHeight.Centimeter -
                              document.DefaultPageSetup.LeftMargin.Centimeter -
                              document.DefaultPageSetup.RightMargin.Centimeter);

            // DefineColumns also adds the header row, so it has to run before WriteRows or the
            // header would not be the first row.
            DefineColumns(table, tableWidth);
            WriteRows(table, data.Items);

            document.LastSection.Add(table);

            // The total is the number of items passed in, not the sum of the per-group counts
            // below.
            document.LastSection.AddParagraph(string.Format("Всего: {0}", data.Items.Length)).Format.SpaceBefore = Unit.FromPoint(6);

            foreach (var g in data.Groups)
            {
                var groupG = g;
                // Each item is counted under only one group: the first of its own groups, in its
                // own order, that also appears in the report filter. For example, an item in
                // groups [A, B] with filter [B, A] counts only toward A, because Intersect keeps
                // the order of the item's groups.
                int count = data.Items.Select(i => i.Groups.Intersect(data.Groups))
                                      .Count(i => { var a = i as EventTable.Group[] ?? i.ToArray(); return a.Any() && a.First() == groupG; });
                string gn = g.GetName();
                // Upper-cases the first character of the group name and keeps the rest, so "abc"
                // becomes "Abc".
                string gns = gn[0].ToString().ToUpper() + gn.Substring(1);
                document.LastSection.AddParagraph(string.Format("{0}: {1}", gns, count));
            }
        }

        /// <summary>
        /// Fills 16 cells per row, from index 0 to 15, in the same order as the column definitions.
        /// The cells exist only because DefineColumns added all 16 columns before any row was
        /// added.
        /// </summary>
        private static void WriteRows(Table table, IEnumerable<ArchiveItemViewModel> archive)
        {
            foreach (var i in archive)
            {
                Row row = table.AddRow();
                row.Cells[0].AddParagraph(i.Index.ToString());
                row.Cells[1].AddParagraph(i.RegisteredText);
                row.Cells[2].AddParagraph(i.ObjectIndexText);
                row.Cells[3].AddParagraph(i.EventName);
                row.Cells[4].AddParagraph(i.ZoneOrUserText);
                row.Cells[5].AddParagraph(i.Razdel);
                row.Cells[6].AddParagraph(i.TransferredText);
                row.Cells[7].AddParagraph(i.ChanelText);
                row.Cells[8].AddParagraph(i.GsmSignalStrengthText);
                row.Cells[9].AddParagraph(i.SignalQualityText);
                row.Cells[10].AddParagraph(i.SupplyVoltageText);
                row.Cells[11].AddParagraph(i.TamperStatus);
                row.Cells[12].AddParagraph(i.Supply220VStatus);
                row.Cells[13].AddParagraph(i.SupplyStatus);
                row.Cells[14].AddParagraph(i.ControllerAddressText);
                row.Cells[15].AddParagraph(i.RecordIndex.ToString());
            }
        }

        private static void DefineColumns(Table table, Unit width)
        {
            var columnDefs = new [] {
                new ColumnDef { Width = 8.62, Alignment = ParagraphAlignment.Right, Name = "№№"},
                new ColumnDef { Width =  16, Alignment = ParagraphAlignment.Left, Name = "Время регис-\u00adтрации"},
                new ColumnDef { Width = 12.31, Alignment = ParagraphAlignment.Right, Name = "Номер обьекта" },
                new ColumnDef { Width =  0, Alignment = ParagraphAlignment.Left, Name = "Событие" },
                new ColumnDef { Width =   12, Alignment = ParagraphAlignment.Right, Name = "Зона/\u00ad пользо-\u00adватель" },
                new ColumnDef { Width =   10, Alignment = ParagraphAlignment.Right, Name = "Раздел" },
                new ColumnDef { Width = 16, Alignment = ParagraphAlignment.Left, Name = "Передано" },
                new ColumnDef { Width =   10, Alignment = ParagraphAlignment.Right, Name = "Канал пере-\u00ad дачи" },
                new ColumnDef { Width = 13.05, Alignment = ParagraphAlignment.Right, Name = "Уровень сети, %" },
                new ColumnDef { Width = 14, Alignment = ParagraphAlignment.Right, Name = "Качество сигнала, %" },
                new ColumnDef { Width = 14, Alignment = ParagraphAlignment.Right, Name = "Напряже-\u00ad ние пи-\u00adтания, В" },
                new ColumnDef { Width = 15, Alignment = ParagraphAlignment.Left, Name = "Контроль тампера"},
                new ColumnDef { Width = 15, Alignment = ParagraphAlignment.Left, Name = "Контроль сети 220В"},
                new ColumnDef { Width = 15, Alignment = ParagraphAlignment.Left, Name = "Контроль питания"},
                new ColumnDef { Width = 11, Alignment = ParagraphAlignment.Right, Name = "Адрес RS485" },
                new ColumnDef { Width = 10.83, Alignment = ParagraphAlignment.Right, Name = "№ записи" }
            };

            // The event column gets whatever width is left. Because its own width is still 0, the
            // sum equals the other fifteen widths, 192.81 mm; with a 257 mm table this leaves
            // 64.19 mm, and the column only gets a positive width when the table is wider than
            // 192.81 mm.
            columnDefs[3].Width = width.Millimeter -
                                  columnDefs.Select(d => d.Width)
                                            .Aggregate((curr, next) => curr + next);

            foreach (var d in columnDefs)
            {
                // The alignment is set on the column and applies to its body cells; header cells
                // override it below.
                table.AddColumn(Unit.FromMillimeter(d.Width)).Format.Alignment = d.Alignment;
            }

            // The header row is shaded light gray and its labels are centred whatever alignment
            // their column uses.
            Row headerRow = table.AddRow();
            headerRow.Shading.Color = Colors.LightGray;
            for (int i = 0; i < columnDefs.Length; i++)
            {
                Cell cell = headerRow.Cells[i];
                cell.AddParagraph(columnDefs[i].Name).Format.Alignment = ParagraphAlignment.Center;
            }
        }

        /// <summary>
        /// Because this is a struct stored in an array, columnDefs[3].Width can be assigned in
        /// place. Putting it in a List would make that assignment act on a copy.
        /// </summary>
        struct ColumnDef
        {
            public string Name;
            public double Width;
            public ParagraphAlignment Alignment;
        }
    }
}
