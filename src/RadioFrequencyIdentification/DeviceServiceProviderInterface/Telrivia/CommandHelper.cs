using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.SensorServices.Rfid.Client;
using Microsoft.SensorServices.Rfid.Utilities;

namespace Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia
{
    /// <summary>
    /// Builds the SBPL text for the vendor defined commands from the parameters declared on their
    /// CommandConstants members. Parameter names are matched case-insensitively.
    /// Field commands that the comm layer only appends to its buffer (ADD_*, CALENDAR_PRINT,
    /// FORM_OVERLAY_*, ...) return just their ESC-prefixed fields; PRINT frames the buffer with
    /// ESC A / ESC Z. Commands that are sent at once return the whole ESC A ... ESC Z job.
    /// Numbers are written zero-padded to the width the SBPL command expects.
    /// </summary>
    public class CommandHelper
    {
        private ILogger logger;

        public CommandHelper(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Returns the parameters keyed by upper-cased name, with string values.
        /// </summary>
        public Hashtable DecodeCustomCommandParams(VendorSpecificInformation p)
        {
            Hashtable table = new Hashtable();
            foreach (KeyValuePair<string, object> entry in p)
            {
                // ToUpper() matches the look-up done by CommandVerifier.IsOptionalParameter.
                table[entry.Key.ToUpper()] = Convert.ToString(entry.Value);
            }
            return table;
        }

        /// <summary>
        /// Returns the value of the one parameter passed, or "" when none is passed.
        /// </summary>
        public string GetSingleParamValue(VendorSpecificInformation p)
        {
            if (p != null)
            {
                foreach (KeyValuePair<string, object> entry in p)
                {
                    return Convert.ToString(entry.Value);
                }
            }
            return "";
        }

        /// <summary>
        /// Value of the named parameter, or null when it is absent or empty, so an optional
        /// parameter without a default is left out of the SBPL.
        /// </summary>
        private static string Param(VendorSpecificInformation p, string name)
        {
            return Param(p, name, null);
        }

        /// <summary>
        /// Value of the named parameter, looked up case-insensitively. An absent or empty value
        /// gives defaultValue.
        /// </summary>
        private static string Param(VendorSpecificInformation p, string name, string defaultValue)
        {
            if (p != null)
            {
                foreach (KeyValuePair<string, object> entry in p)
                {
                    if (string.Equals(entry.Key, name, StringComparison.OrdinalIgnoreCase))
                    {
                        string value = Convert.ToString(entry.Value);
                        return value.Length == 0 ? defaultValue : value;
                    }
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Value of a parameter the command cannot do without. CommandVerifier reports a missing
        /// one before the helper is called; this guards direct callers.
        /// </summary>
        private static string Required(VendorSpecificInformation p, string name)
        {
            string value = Param(p, name);
            if (value == null)
            {
                throw new ArgumentException("Parameter '" + name + "' is missing");
            }
            return value;
        }

        /// <summary>
        /// Fixed-width, zero-padded form of a number: Num("5", 4) is "0005". Text that is not a
        /// non-negative number, and numbers already wider than width, are returned as given.
        /// </summary>
        private static string Num(string value, int width)
        {
            long number;
            if (value != null && long.TryParse(value.Trim(), out number) && number >= 0)
            {
                return number.ToString().PadLeft(width, '0');
            }
            return value;
        }

        /// <summary>
        /// Appends ESC, the command code and its arguments.
        /// </summary>
        private static StringBuilder Esc(StringBuilder sb, string code, string args)
        {
            return sb.Append(CommandConstants.ESC).Append(code).Append(args);
        }

        /// <summary>
        /// Frames a body as one job: ESC A body ESC Z.
        /// </summary>
        private static string Job(StringBuilder body)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(CommandConstants.ESC).Append(CommandConstants.START_TX);
            sb.Append(body.ToString());
            sb.Append(CommandConstants.ESC).Append(CommandConstants.END_TX);
            return sb.ToString();
        }

        /// <summary>
        /// Position (ESC Vyyyy ESC Hxxxx) and, when the command has a Rotation, ESC %r.
        /// </summary>
        private static void AppendPosition(StringBuilder sb, VendorSpecificInformation p)
        {
            Esc(sb, "V", Num(Required(p, "Pos-Y"), 4));
            Esc(sb, "H", Num(Required(p, "Pos-X"), 4));
            string rotation = Param(p, "Rotation");
            if (rotation != null) Esc(sb, "%", rotation);
        }

        /// <summary>
        /// Character pitch (ESC Pnn) and enlargement (ESC Lhhvv), each when the command has it.
        /// </summary>
        private static void AppendPitchAndEnlargement(StringBuilder sb, VendorSpecificInformation p)
        {
            string pitch = Param(p, "ChrPitch");
            if (pitch != null) Esc(sb, "P", Num(pitch, 2));
            string h = Param(p, "Enlargement-H");
            string v = Param(p, "Enlargement-V");
            if (h != null && v != null) Esc(sb, "L", Num(h, 2) + Num(v, 2));
        }

        /// <summary>
        /// Sequential numbering, ESC Faaaabcccc,dd,ee,f, placed before the field it numbers.
        /// Written only when SequentialNo is 1; a command without SequentialNo
        /// (ADD_SEQUENTIAL_NUMBER) always gets it. Defaults: dd 8, ee 0, f 0 (decimal).
        /// </summary>
        private static void AppendSequence(StringBuilder sb, VendorSpecificInformation p)
        {
            if (Param(p, "SequentialNo", "1") != "1") return;
            Esc(sb, "F", Num(Required(p, "PrintNoIdenticalInfo"), 4) + Required(p, "IncDecSign")
                + Num(Required(p, "IncDecValue"), 4) + "," + Num(Param(p, "EffectiveDigit", "8"), 2)
                + "," + Num(Param(p, "InvalidDigit", "0"), 2) + "," + Param(p, "DecimalHex", "0"));
        }

        /// <summary>
        /// Narrow bar width (2 digits) and bar height (3 digits) of a linear barcode.
        /// </summary>
        private static string BarSize(VendorSpecificInformation p)
        {
            return Num(Required(p, "BarWidth"), 2) + Num(Required(p, "BarHeight"), 3);
        }

        /// <summary>
        /// Font command code. The smoothing fonts XB, XL, WB and WL take a 0/1 smoothing digit
        /// right after the code (0 when not given); other fonts take none.
        /// </summary>
        private static string Font(string fontType, string smoothing)
        {
            bool smoothed = fontType == "XB" || fontType == "XL" || fontType == "WB" || fontType == "WL";
            return smoothed ? fontType + (smoothing != null ? smoothing : "0") : fontType;
        }

        /// <summary>
        /// ESC Qn: print quantity.
        /// </summary>
        public string DeriveSetPrintQtyCommand(VendorSpecificInformation p)
        {
            return Esc(new StringBuilder(), "Q", Required(p, "Qty")).ToString();
        }

        /// <summary>
        /// The raw SBPL in "Cmd", sent as given.
        /// </summary>
        public string DeriveSndSbplCommand(VendorSpecificInformation p)
        {
            return Param(p, "Cmd", "");
        }

        /// <summary>
        /// RFID module status request: ESC A ESC /S ESC Z.
        /// </summary>
        public string DeriveGetModuleStatusCommand()
        {
            return Job(Esc(new StringBuilder(), CommandConstants.SLASH_S, ""));
        }

        /// <summary>
        /// ESC A ESC A1vvvvhhhh ESC Z: label length (vertical) and width (horizontal) in dots.
        /// </summary>
        public string DeriveSetLabelSizeCommand(VendorSpecificInformation p)
        {
            return Job(Esc(new StringBuilder(), "A1", Num(Required(p, "VerticalLabelSize"), 4) + Num(Required(p, "HorizontalLabelSize"), 4)));
        }

        /// <summary>
        /// ESC A ESC EXn ESC Z: print length expansion using memory slot n (0 = internal memory).
        /// </summary>
        public string DeriveMemoryAreaEnlargeCommand(VendorSpecificInformation p)
        {
            return Job(Esc(new StringBuilder(), "EX", Required(p, "SlotNo")));
        }

        /// <summary>
        /// Built-in font text: V H % P L, then the font code (with smoothing digit) and the text.
        /// </summary>
        public string DeriveAddTextCommand(VendorSpecificInformation p)
        {
            StringBuilder sb = new StringBuilder();
            AppendPosition(sb, p);
            AppendPitchAndEnlargement(sb, p);
            Esc(sb, Font(Required(p, "FontType"), Param(p, "Smoothing")), Required(p, "PrintText"));
            return sb.ToString();
        }

        /// <summary>
        /// Outline (vector) font text: V H % P ESC $a,www,hhh,d ESC $=text.
        /// </summary>
        public string DeriveAddOutlineTextCommand(VendorSpecificInformation p)
        {
            StringBuilder sb = new StringBuilder();
            AppendPosition(sb, p);
            AppendPitchAndEnlargement(sb, p);
            Esc(sb, "$", Required(p, "FontType") + "," + Num(Required(p, "FontWidth"), 3) + ","
                + Num(Required(p, "FontHeight"), 3) + "," + Required(p, "FontShape"));
            Esc(sb, "$=", Required(p, "PrintText"));
            return sb.ToString();
        }

        /// <summary>
        /// CG font text: V H % P ESC RDa00,www,hhh,text. Sizes are 3-digit dots, or "P" and
        /// 2-digit points when SizeSpec is Point.
        /// </summary>
        public string DeriveAddCGTextCommand(VendorSpecificInformation p)
        {
            StringBuilder sb = new StringBuilder();
            AppendPosition(sb, p);
            AppendPitchAndEnlargement(sb, p);
            bool points = string.Equals(Required(p, "SizeSpec"), "Point", StringComparison.OrdinalIgnoreCase);
            string width = points ? "P" + Num(Required(p, "HorizontalSize"), 2) : Num(Required(p, "HorizontalSize"), 3);
            string height = points ? "P" + Num(Required(p, "VerticalSize"), 2) : Num(Required(p, "VerticalSize"), 3);
            Esc(sb, "RD", Required(p, "FontType") + "00," + width + "," + height + "," + Required(p, "PrintText"));
            return sb.ToString();
        }

        /// <summary>
        /// Kanji text given as hex codes: V H % P L ESC Kn plus the hex mode letter
        /// (H plain, I smoothing, J highlighting, K both) and the text.
        /// </summary>
        public string DeriveAddKanjiTextCommand(VendorSpecificInformation p)
        {
            StringBuilder sb = new StringBuilder();
            AppendPosition(sb, p);
            AppendPitchAndEnlargement(sb, p);
            bool smoothing = Param(p, "Smoothing") == "1";
            bool highlighting = Param(p, "Highlighting") == "1";
            string mode = smoothing ? (highlighting ? "K" : "I") : (highlighting ? "J" : "H");
            Esc(sb, Required(p, "FontType") + mode, Required(p, "PrintText"));
            return sb.ToString();
        }

        /// <summary>
        /// Sequential number text: V H P L, the ESC F block, then the font and the start value.
        /// </summary>
        public string DeriveAddSequentialNoCommand(VendorSpecificInformation p)
        {
            StringBuilder sb = new StringBuilder();
            AppendPosition(sb, p);
            AppendPitchAndEnlargement(sb, p);
            AppendSequence(sb, p);
            Esc(sb, Font(Required(p, "FontType"), null), Required(p, "PrintData"));
            return sb.ToString();
        }

        /// <summary>
        /// Linear barcode: V H [F], then ratio (B 1:3, D 1:2, BD 2:5) + type + width + height + data.
        /// Postnet (P) is written as ESC BPdata and UCC/EAN128 (I) gets human readable digit 0,
        /// as their own commands require. A non-empty ExplainWord is printed in
        /// ExplainWordFontType (XU if not given) directly below the bars.
        /// </summary>
        public string DeriveAddBarcodeCommand(VendorSpecificInformation p)
        {
            StringBuilder sb = new StringBuilder();
            AppendPosition(sb, p);
            AppendSequence(sb, p);
            string type = Required(p, "BarcodeType");
            string data = Required(p, "PrintData");
            if (type == "P")
            {
                Esc(sb, "BP", data);
            }
            else
            {
                Esc(sb, Required(p, "BarcodeRatio") + type, BarSize(p) + (type == "I" ? "0" : "") + data);
            }
            string explain = Param(p, "ExplainWord");
            if (explain != null)
            {
                // Plain choice: the words start at the barcode's X, on the line under the bars.
                long below = long.Parse(Required(p, "Pos-Y")) + long.Parse(Required(p, "BarHeight"));
                Esc(sb, "V", Num(below.ToString(), 4));
                Esc(sb, "H", Num(Required(p, "Pos-X"), 4));
                Esc(sb, Font(Param(p, "ExplainWordFontType", "XU"), null), explain);
            }
            return sb.ToString();
        }

        /// <summary>
        /// UCC/EAN128: V H [F] ESC BIbbcccd data, d = human readable position (0 none, 1 top, 2 bottom).
        /// </summary>
        public string DeriveAddEAN128BarcodeCommand(VendorSpecificInformation p)
        {
            StringBuilder sb = new StringBuilder();
            AppendPosition(sb, p);
            AppendSequence(sb, p);
            Esc(sb, "BI", BarSize(p) + Required(p, "ExplainWord") + Required(p, "PrintData"));
            return sb.ToString();
        }

        /// <summary>
        /// CODE93: V H [F] ESC BCbbcccnn data, nn = number of data characters.
        /// </summary>
        public string DeriveAddCODE93BarcodeCommand(VendorSpecificInformation p)
        {
            StringBuilder sb = new StringBuilder();
            AppendPosition(sb, p);
            AppendSequence(sb, p);
            string data = Required(p, "PrintData");
            Esc(sb, "BC", BarSize(p) + Num(data.Length.ToString(), 2) + data);
            return sb.ToString();
        }

        /// <summary>
        /// CODE128: V H [F] ESC BGbbccc data.
        /// </summary>
        public string DeriveAddCODE128BarcodeCommand(VendorSpecificInformation p)
        {
            StringBuilder sb = new StringBuilder();
            AppendPosition(sb, p);
            AppendSequence(sb, p);
            Esc(sb, "BG", BarSize(p) + Required(p, "PrintData"));
            return sb.ToString();
        }

        /// <summary>
        /// Bookland (UPC/EAN supplement): V H ESC BFbbccc data.
        /// </summary>
        public string DeriveAddBooklandBarcodeCommand(VendorSpecificInformation p)
        {
            StringBuilder sb = new StringBuilder();
            AppendPosition(sb, p);
            Esc(sb, "BF", BarSize(p) + Required(p, "PrintData"));
            return sb.ToString();
        }

        /// <summary>
        /// Postnet: V H [F] ESC BP data.
        /// </summary>
        public string DeriveAddPostnetBarcodeCommand(VendorSpecificInformation p)
        {
            StringBuilder sb = new StringBuilder();
            AppendPosition(sb, p);
            AppendSequence(sb, p);
            Esc(sb, "BP", Required(p, "PrintData"));
            return sb.ToString();
        }

        /// <summary>
        /// QR code, automatic setting: V H ESC BQabcc,data (a level, b concatenation mode, cc cell
        /// size). In concatenation mode the symbol is sent as part 1 of 1 with the XOR parity of
        /// its data, since no partition parameters are declared.
        /// </summary>
        public string DeriveAddQRBarcodeCommand(VendorSpecificInformation p)
        {
            StringBuilder sb = new StringBuilder();
            AppendPosition(sb, p);
            string data = Required(p, "PrintData");
            string mode = Required(p, "ConcatenationMode");
            string args = Required(p, "ErrCorrectionLevel") + mode + Num(Required(p, "CellSize"), 2) + ",";
            if (mode == "1")
            {
                int parity = 0;
                foreach (byte b in Encoding.ASCII.GetBytes(data))
                {
                    parity ^= b;
                }
                args += "0101" + parity.ToString("X2") + ",";
            }
            Esc(sb, "BQ", args + data);
            return sb.ToString();
        }

        /// <summary>
        /// MaxiCode: V H ESC BVa,b,c,postal,country,service,data. Modes 4 and 6 carry the fixed
        /// "000000", "000", "000" when postal code, country code and service class are omitted.
        /// </summary>
        public string DeriveAddMaxiBarcodeCommand(VendorSpecificInformation p)
        {
            StringBuilder sb = new StringBuilder();
            AppendPosition(sb, p);
            Esc(sb, "BV", Required(p, "SymbolNumber") + "," + Required(p, "SymbolDigitNumber") + "," + Required(p, "Mode") + ","
                + Param(p, "PostalCode", "000000") + "," + Num(Param(p, "CountryCode", "0"), 3) + ","
                + Num(Param(p, "ServiceClass", "0"), 3) + "," + Required(p, "PrintData"));
            return sb.ToString();
        }

        /// <summary>
        /// PDF417: V H ESC BKaabbcddeeffff data[,g]: module width, module height, security level,
        /// columns, rows (00 = auto), data length, then the optional type (T truncated, M micro).
        /// </summary>
        public string DeriveAddPDF417BarcodeCommand(VendorSpecificInformation p)
        {
            StringBuilder sb = new StringBuilder();
            AppendPosition(sb, p);
            string data = Required(p, "PrintData");
            string codeType = Param(p, "PDFCodeType");
            Esc(sb, "BK", Num(Required(p, "MinModuleWidthDimension"), 2) + Num(Required(p, "MinModuleVerticalDimension"), 2)
                + Required(p, "SecurityLevel") + Num(Required(p, "DataCodeWordNoPerLine"), 2)
                + Num(Required(p, "LineNoPerSymbol"), 2) + Num(data.Length.ToString(), 4)
                + data + (codeType != null ? "," + codeType : ""));
            return sb.ToString();
        }

        /// <summary>
        /// Data Matrix: V H ESC BXaabbccddeeefffghh, then ESC FXaaabcccdddeee when SequentialNo
        /// is 1, then ESC DC data.
        /// </summary>
        public string DeriveAddDataMatrixBarcodeCommand(VendorSpecificInformation p)
        {
            StringBuilder sb = new StringBuilder();
            AppendPosition(sb, p);
            Esc(sb, "BX", Num(Required(p, "FontID"), 2) + Required(p, "ErrCorrectionLevel")
                + Num(Required(p, "CellWidthSize"), 2) + Num(Required(p, "CellPitchSize"), 2)
                + Num(Required(p, "CellNoOfOneLine"), 3) + Num(Required(p, "CellLineNo"), 3)
                + Required(p, "MirrorImage") + Num(Required(p, "GuideCellSize"), 2));
            if (Required(p, "SequentialNo") == "1")
            {
                Esc(sb, "FX", Num(Required(p, "ContentNo"), 3) + Required(p, "IncDecGraph") + Num(Required(p, "IncDecNo"), 3)
                    + Num(Required(p, "DigitPosition"), 3) + Num(Required(p, "DigitNo"), 3));
            }
            Esc(sb, "DC", Required(p, "PrintData"));
            return sb.ToString();
        }

        /// <summary>
        /// ESC A ESC CCn ESC BJFuserid ESC Z: formats the memory card in slot n.
        /// </summary>
        public string DeriveMemCardDefaultCommand(VendorSpecificInformation p)
        {
            StringBuilder sb = Esc(new StringBuilder(), CommandConstants.CC, Required(p, "CardSlot"));
            return Job(Esc(sb, "BJF", Required(p, "UserId")));
        }

        /// <summary>
        /// ESC A ESC CCn ESC BJS ESC Z: prints the memory card status.
        /// </summary>
        public string DerivePrintMemCardStatusCommand(VendorSpecificInformation p)
        {
            StringBuilder sb = Esc(new StringBuilder(), CommandConstants.CC, Required(p, "CardSlot"));
            return Job(Esc(sb, "BJS", ""));
        }

        /// <summary>
        /// ESC A ESC CCn ESC *a[,nnn] ESC Z: clears one registered item, or all items of the kind
        /// when RegistereNoToClear is omitted.
        /// </summary>
        public string DeriveClearMemCardContentCommand(VendorSpecificInformation p)
        {
            StringBuilder sb = Esc(new StringBuilder(), CommandConstants.CC, Required(p, "CardSlot"));
            string number = Param(p, "RegistereNoToClear");
            return Job(Esc(sb, "*", Required(p, "ItemToClear") + (number != null ? "," + Num(number, 3) : "")));
        }

        /// <summary>
        /// ESC CCn ESC &amp;S,nn[,hhhh,vvvv]: stores the label image of this job as a form overlay.
        /// The window size is written only when both sizes are given.
        /// </summary>
        public string DeriveRegisterOverlayCommand(VendorSpecificInformation p)
        {
            StringBuilder sb = Esc(new StringBuilder(), CommandConstants.CC, Required(p, "CardSlot"));
            string h = Param(p, "HorizontalWindowSize");
            string v = Param(p, "VerticalWindowSize");
            string window = h != null && v != null ? "," + Num(h, 4) + "," + Num(v, 4) : "";
            return Esc(sb, "&S", "," + Num(Required(p, "RegisterNo"), 2) + window).ToString();
        }

        /// <summary>
        /// ESC CCn ESC &amp;R,nn: prints a stored form overlay with this job.
        /// </summary>
        public string DeriveRecallOverlayCommand(VendorSpecificInformation p)
        {
            StringBuilder sb = Esc(new StringBuilder(), CommandConstants.CC, Required(p, "CardSlot"));
            return Esc(sb, "&R", "," + Num(Required(p, "RegisterNo"), 2)).ToString();
        }

        /// <summary>
        /// ESC A ESC CCn ESC YR,nnn, ESC /D,ff,value for each FieldNValue given, ESC Q1 ESC Z.
        /// The job is sent at once, so it asks for one label itself.
        /// </summary>
        public string DeriveRecallFormatCommand(VendorSpecificInformation p)
        {
            StringBuilder sb = Esc(new StringBuilder(), CommandConstants.CC, Required(p, "CardSlot"));
            Esc(sb, CommandConstants.YR, "," + Num(Required(p, "RegisterNo"), 3));
            for (int field = 1; field <= 10; field++)
            {
                string value = Param(p, "Field" + field + "Value");
                if (value != null)
                {
                    Esc(sb, CommandConstants.SLASH_D, "," + Num(field.ToString(), 2) + "," + value);
                }
            }
            return Job(Esc(sb, "Q", "1"));
        }

        /// <summary>
        /// Graphic from the memory card: V H % L ESC CCn, then ESC PYnnn (PCX) or ESC GCnnn (BMP).
        /// </summary>
        public string DeriveRecallGraphicCommand(VendorSpecificInformation p)
        {
            StringBuilder sb = new StringBuilder();
            AppendPosition(sb, p);
            AppendPitchAndEnlargement(sb, p);
            Esc(sb, CommandConstants.CC, Required(p, "CardSlot"));
            bool bmp = string.Equals(Required(p, "GraphicType"), "BMP", StringComparison.OrdinalIgnoreCase);
            return Esc(sb, bmp ? "GC" : "PY", Num(Required(p, "RegisterNo"), 3)).ToString();
        }

        /// <summary>
        /// ESC A ESC WTyymmddhhmm ESC Z: sets the printer clock. SBPL documents WT as Calendar Set;
        /// WA is the calendar print command used by DeriveCalendarPrintCommand.
        /// </summary>
        public string DeriveCalendarSettingCommand(VendorSpecificInformation p)
        {
            return Job(Esc(new StringBuilder(), "WT", Num(Required(p, "Year"), 2) + Num(Required(p, "Month"), 2)
                + Num(Required(p, "Day"), 2) + Num(Required(p, "Hour"), 2) + Num(Required(p, "Minute"), 2)));
        }

        /// <summary>
        /// Date/time field from the printer clock: V H, the font, then ESC WA pattern.
        /// </summary>
        public string DeriveCalendarPrintCommand(VendorSpecificInformation p)
        {
            StringBuilder sb = new StringBuilder();
            AppendPosition(sb, p);
            Esc(sb, Font(Required(p, "FontType"), null), "");
            return Esc(sb, "WA", Required(p, "PrintContent")).ToString();
        }

        /// <summary>
        /// Frame: V H ESC FWaabbVccccHdddd (horizontal line width, vertical line width, vertical
        /// length, horizontal length).
        /// </summary>
        public string DeriveRulerAndFramePrintCommand(VendorSpecificInformation p)
        {
            StringBuilder sb = new StringBuilder();
            AppendPosition(sb, p);
            return Esc(sb, "FW", Num(Required(p, "HorizontalLineWidth"), 2) + Num(Required(p, "VerticalLineWidth"), 2)
                + "V" + Num(Required(p, "VerticalLineLength"), 4) + "H" + Num(Required(p, "HorizontalLineLength"), 4)).ToString();
        }

        /// <summary>
        /// EPC write of the given hex data: [F] ESC IP0data.
        /// </summary>
        public string DeriveAddRFIDTagCommand(VendorSpecificInformation p)
        {
            StringBuilder sb = new StringBuilder();
            AppendSequence(sb, p);
            return Esc(sb, CommandConstants.IP0, Required(p, "PrintData")).ToString();
        }

        /// <summary>
        /// Gen2 write: [F] ESC IP0e:x,d:data[,f:,s:|t:,c:[,n:]][,k:][,a:][,u:][,m:];
        /// Throws when the values required by EPCType do not fit it: z needs 16 or 24 hex digits;
        /// a (SSCC96) needs 17 decimal digits, FilterValue, and CompanyPrefix + SerialRef = 17;
        /// c (SGTIN96) needs 13 decimal digits, FilterValue, CompanyPrefix + ItemRef = 13 and a
        /// 12-digit SerialNo. TIDData is not written: IP0 has no TID field (TID is factory set).
        /// </summary>
        public string DeriveAddGen2RFIDTagCommand(VendorSpecificInformation p)
        {
            string type = Required(p, "EPCType");
            string data = Required(p, "EPCData");
            StringBuilder tag = new StringBuilder("e:" + type + ",d:" + data);
            if (type == "z")
            {
                Check(Regex.IsMatch(data, "^([0-9A-Fa-f]{16}|[0-9A-Fa-f]{24})\\z"),
                    "EPCData must be 16 or 24 hexadecimal digits when EPCType = z");
            }
            else
            {
                bool sscc = type == "a";
                int digits = sscc ? 17 : 13;
                string partName = sscc ? "SerialRef" : "ItemRef";
                Check(Regex.IsMatch(data, "^[0-9]{" + digits + "}\\z"),
                    "EPCData must be " + digits + " decimal digits when EPCType = " + type);
                string filter = Param(p, "FilterValue");
                string prefix = Param(p, "CompanyPrefix");
                string part = Param(p, partName);
                Check(filter != null && prefix != null && part != null,
                    "FilterValue, CompanyPrefix and " + partName + " are required when EPCType = " + type);
                int prefixDigits, partDigits;
                Check(int.TryParse(prefix, out prefixDigits) && int.TryParse(part, out partDigits) && prefixDigits + partDigits == digits,
                    "CompanyPrefix + " + partName + " must total " + digits + " digits when EPCType = " + type);
                tag.Append(",f:" + filter + (sscc ? ",s:" : ",t:") + part + ",c:" + prefix);
                if (!sscc)
                {
                    string serial = Param(p, "SerialNo");
                    Check(serial != null && Regex.IsMatch(serial, "^[0-9]{12}\\z"), "SerialNo must be 12 decimal digits when EPCType = c");
                    tag.Append(",n:" + serial);
                }
            }
            string kill = Param(p, "KillCode");
            string access = Param(p, "AccessCode");
            string user = Param(p, "UserMemory");
            if (kill != null) tag.Append(",k:" + kill);
            if (access != null) tag.Append(",a:" + access);
            if (user != null) tag.Append(",u:" + user);
            if (Param(p, "LockingOfBlock") == "1")
            {
                // 5-digit lock mask, right to left: EPC, kill code, access code, TID, user memory.
                // The blocks written by this command are locked; TID is left as it is.
                tag.Append(",m:" + (user != null ? "1" : "0") + "0" + (access != null ? "1" : "0") + (kill != null ? "1" : "0") + "1");
            }
            tag.Append(';');
            StringBuilder sb = new StringBuilder();
            AppendSequence(sb, p);
            return Esc(sb, CommandConstants.IP0, tag.ToString()).ToString();
        }

        /// <summary>
        /// Throws an Exception with the message when the condition is false.
        /// </summary>
        private void Check(bool condition, string message)
        {
            if (!condition)
            {
                logger.Info("Gen2 tag command rejected: {0}", message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// ESC A ESC IP5ppp ESC Z: antenna output power in tenths of a dBm.
        /// </summary>
        public string DeriveSetAntennaOutputPowerCommand(VendorSpecificInformation p)
        {
            return Job(Esc(new StringBuilder(), "IP5", Num(Required(p, "OutputPower"), 3)));
        }

        /// <summary>
        /// ESC A ESC RC id:value,...; ESC Z with the settings passed.
        /// Uncertain: no SBPL manual at hand documents a module configuration command for these
        /// printers, so RC and the two-letter ids below are a plain form in the style of IP0.
        /// </summary>
        public string DeriveRfidConfigurationCommand(VendorSpecificInformation p)
        {
            string[,] settings =
            {
                { "MaxErrorCount", "ec" }, { "PulseLength", "pl" }, { "TagOffset", "to" },
                { "Protocol", "pr" }, { "TagBitArea", "tb" }, { "InternalRetry", "ir" },
                { "ErrorAction", "ea" }, { "ErrorSlash", "es" }, { "ErrorSignalOutput", "so" }
            };
            StringBuilder args = new StringBuilder();
            for (int i = 0; i < settings.GetLength(0); i++)
            {
                string value = Param(p, settings[i, 0]);
                if (value == null) continue;
                if (args.Length > 0) args.Append(',');
                args.Append(settings[i, 1]).Append(':').Append(value);
            }
            return Job(Esc(new StringBuilder(), "RC", args.Append(';').ToString()));
        }

        /// <summary>
        /// EPC trademark: V H % L ESC RL[logo id].
        /// Uncertain: no SBPL manual at hand documents the EPC logo command; RL is a plain
        /// placeholder code. LogoIDNo is optional without a default, so it may be left out.
        /// </summary>
        public string DeriveAddEPCTrademarkCommand(VendorSpecificInformation p)
        {
            StringBuilder sb = new StringBuilder();
            AppendPosition(sb, p);
            AppendPitchAndEnlargement(sb, p);
            return Esc(sb, "RL", Param(p, "LogoIDNo", "")).ToString();
        }

        /// <summary>
        /// ESC TU1,bbcccdddID: reads tag block bb from address ccc to ddd and makes the data
        /// available for printing under ID.
        /// </summary>
        public string DeriveStartReadTagDataAndPrintCommand(VendorSpecificInformation p)
        {
            return Esc(new StringBuilder(), "TU", "1," + Num(Required(p, "BlockNo"), 2) + Num(Required(p, "StartMemoryAddress"), 3)
                + Num(Required(p, "EndMemoryAddress"), 3) + Required(p, "ID")).ToString();
        }

        /// <summary>
        /// ESC TU0: ends reading tag data for printing.
        /// </summary>
        public string DeriveEndReadTagDataAndPrintCommand(VendorSpecificInformation p)
        {
            return Esc(new StringBuilder(), "TU", "0").ToString();
        }
    }
}
