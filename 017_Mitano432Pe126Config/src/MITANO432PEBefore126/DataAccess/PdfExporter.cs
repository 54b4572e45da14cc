using System;
using System.Collections.Generic;
using System.Linq;

using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;

using PdfSharpCore.Pdf;

using Telmevio.Mitano432Pe126.Configuration.DataAccess;
using Telmevio.Mitano852U4.Configuration.DataAccess;
using Telmevio.Mitano432Pe126.Configuration.ViewModel;

using Document = MigraDocCore.DocumentObjectModel.Document;

namespace Telmevio.Mitano432Pe126.Configuration.DataAccess
{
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
            this.ControllerAddress = controllerAddress;
            this.ReadTime = readTime;
            this.Items = items.ToArray();
            this.From = from;
            this.To = to;
            this.Groups = groups.ToArray();
        }
    }

    public static class PdfExporter
    {
        public static void Export(string fileName, PdfReportData data)
        {
            Document document = CreateDocument(data);

            PdfDocumentRenderer renderer = new PdfDocumentRenderer(true)
            {
                Document = document
            };

            renderer.RenderDocument();

            renderer.PdfDocument.Save(fileName);
        }

        private static Document CreateDocument(PdfReportData data)
        {
            Document document = new Document
            {
                UseCmykColor = true,
                Info =
                {
                    Title = "Архив",
                    Subject = "Архив с контроллера Сова.",
                    Author = "ООО \"Пример\""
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
            string from = data.From.HasValue ? data.From.Value.TimeOfDay == TimeSpan.Zero ? data.From.Value.ToString("d") : data.From.ToString() : "(нет)";
            TimeSpan endOfDay = TimeSpan.FromDays(1).Add(TimeSpan.FromSeconds(-1));
            string to = data.To.HasValue ? data.To.Value.TimeOfDay == endOfDay ? data.To.Value.ToString("d") : data.To.ToString() : "(нет)";
            document.LastSection.AddParagraph($"Период: С {from} по {to}");
            string[] groupNames = data.Groups.Select(g => g.GetName()).ToArray();
            document.LastSection.AddParagraph($"Фильтр: {string.Join(", ", groupNames)}" ).Format.SpaceAfter = Unit.FromPoint(6);

            Table table = new Table
            {
                Borders =
                {
                    Width = 0.75
                },
                RightPadding = Unit.FromMillimeter(1),
                LeftPadding = Unit.FromMillimeter(1)
            };

            Unit pageWidth = Unit.FromCentimeter(document.DefaultPageSetup.PageHeight.Centimeter
                - document.DefaultPageSetup.LeftMargin.Centimeter - document.DefaultPageSetup.RightMargin.Centimeter);

            DefineColumns(table, pageWidth);

            WriteRows(table, data.Items);

            document.LastSection.Add(table);

            document.LastSection.AddParagraph($"Всего: {data.Items.Length}").Format.SpaceBefore = Unit.FromPoint(6);

            foreach (EventTable.Group group in data.Groups)
            {
                EventTable.Group copy = group;
                int count = data.Items.Select(i => i.Groups.Intersect(data.Groups)).Where(i => i.Any() && i.First() == copy).Count();
                string name = group.GetName();
                string groupName = name[0].ToString().ToUpper() + name.Substring(1);
                document.LastSection.AddParagraph($"{groupName}: {count}");
            }
        }

        private static void WriteRows(Table table, IEnumerable<ArchiveItemViewModel> archive)
        {
            foreach (ArchiveItemViewModel vm in archive)
            {
                Row row = table.AddRow();

                row.Cells[0].AddParagraph(vm.Index.ToString());
                row.Cells[1].AddParagraph(vm.RegisteredText);
                row.Cells[2].AddParagraph(vm.ObjectIndexText);
                row.Cells[3].AddParagraph(vm.EventName);
                row.Cells[4].AddParagraph(vm.ZoneOrUserText);
                row.Cells[5].AddParagraph(vm.Razdel);
                row.Cells[6].AddParagraph(vm.TransferredText);
                row.Cells[7].AddParagraph(vm.ChanelText);
                row.Cells[8].AddParagraph(vm.GsmSignalStrengthText);
                row.Cells[9].AddParagraph(vm.SignalQualityText);
                row.Cells[10].AddParagraph(vm.SupplyVoltageText);
                row.Cells[11].AddParagraph(vm.TamperStatus);
                row.Cells[12].AddParagraph(vm.Supply220VStatus);
                row.Cells[13].AddParagraph(vm.SupplyStatus);
                row.Cells[14].AddParagraph(vm.ControllerAddressText);
                row.Cells[15].AddParagraph(vm.RecordIndex.ToString());
            }
        }

        private static void DefineColumns(Table table, Unit width)
        {
            ColumnDef[] definition = {
                    new ColumnDef { Width = 8.62, Alignment = ParagraphAlignment.Right, Name = "№№" },
                    new ColumnDef { Width = 16, Alignment = ParagraphAlignment.Left, Name = "Время регис- трации" },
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

            definition[3].Width = width.Millimeter - definition.Select(d => d.Width).Aggregate((curr, next) => curr + next);

            foreach (ColumnDef def in definition)
            {
                Column column = table.AddColumn(Unit.FromMillimeter(def.Width));
                column.Format.Alignment = def.Alignment;
            }

            Row headerRow = table.AddRow();
            headerRow.Shading.Color = Colors.LightGray;
            for (int columnIndex = 0; columnIndex < definition.Length; columnIndex++)
            {
                Paragraph paragraph = headerRow.Cells[columnIndex].AddParagraph(definition[columnIndex].Name);
                paragraph.Format.Alignment = ParagraphAlignment.Center;
            }
        }

        private struct ColumnDef
        {
            public string Name;
            public double Width;
            public ParagraphAlignment Alignment;
        }
    }
}
