using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.SensorServices.Rfid.Client;
using System.Text;
using Microsoft.SensorServices.Rfid;
using Microsoft.SensorServices.Rfid.Utilities;

namespace Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia
{
    /// <summary>
    /// Prints the labels of a PrintTagCommand from a format stored in the printer: each label
    /// recalls the format by number and gives each of its fields its data, with the field
    /// increments applied per label.
    /// </summary>
    internal class BatchPrinting
    {
        private SatoPrinterCommLayer commLayer;
        private ILogger logger;

        public BatchPrinting(SatoPrinterCommLayer commLayer, ILogger logger)
        {
            this.commLayer = commLayer;
            this.logger = logger;
        }

        /// <summary>
        /// Field n of the standardized template is field n of the stored format. Text and barcode
        /// fields take the label's data of the same name, and the RFID field takes its tag data.
        /// </summary>
        public void PrintTag(PrintTagCommand tagCommand, int templateNo, GetStandardizedPrintTemplateCommand standardTemplateCmd)
        {
            if (standardTemplateCmd.Response == null)
            {
                throw new InvalidOperationException("The print template '" + standardTemplateCmd.TemplateName + "' could not be read");
            }
            Collection<PrintTemplateField> fields = standardTemplateCmd.Response.StandardizedTemplate;
            byte[] tagData = tagCommand.PrintLabel.GetTagData();

            for (int label = 0; label < tagCommand.Count; label++)
            {
                StringBuilder job = new StringBuilder();
                job.Append(CommandConstants.ESC).Append(CommandConstants.START_TX);
                job.Append(CommandConstants.ESC).Append(CommandConstants.YR).Append(",").Append(templateNo);
                string labelTagData = null;
                for (int i = 0; i < fields.Count; i++)
                {
                    string value = null;
                    if (fields[i] is RfidField)
                    {
                        value = tagData == null ? null : Encoding.ASCII.GetString(tagData);
                    }
                    else if (tagCommand.PrintLabel.TextFieldsAndBarcodes != null)
                    {
                        tagCommand.PrintLabel.TextFieldsAndBarcodes.TryGetValue(fields[i].Name, out value);
                    }
                    if (value == null)
                    {
                        continue;
                    }
                    value = Increment(value, fields[i].Name, label, tagCommand.FieldIncrements);
                    if (fields[i] is RfidField)
                    {
                        labelTagData = value;
                    }
                    job.Append(CommandConstants.ESC).Append(CommandConstants.SLASH_D).Append(",").Append(i + 1).Append(",").Append(value);
                }
                job.Append(CommandConstants.ESC).Append("Q1");
                job.Append(CommandConstants.ESC).Append(CommandConstants.END_TX);

                logger.Info("Printing label {0} of {1} with format {2}", label + 1, tagCommand.Count, templateNo);
                commLayer.SendCommand(job.ToString());
                commLayer.handleAsynchronousTagPrintedEvent(new TagPrintedEvent(tagCommand.PrintLabel.GetTagId(),
                    labelTagData == null ? null : Encoding.ASCII.GetBytes(labelTagData), commLayer.Name, DateTime.Now, null));
            }
        }

        /// <summary>
        /// Steps the part of the value from StartPosition to EndPosition by Increment for each
        /// label before this one, counting in decimal or hexadecimal by the increment's format.
        /// </summary>
        private static string Increment(string value, string fieldName, int label, Dictionary<string, FieldIncrementInfo> increments)
        {
            FieldIncrementInfo increment;
            if (label == 0 || increments == null || !increments.TryGetValue(fieldName, out increment))
            {
                return value;
            }
            int numberBase = increment.IncrementFormat == FieldIncrementFormat.Hexadecimal ? 16 : 10;
            string part = value.Substring((int)(increment.StartPosition - 1), (int)(increment.EndPosition - increment.StartPosition) + 1);
            int stepped = ProviderHelper.BaseToDecimal(part.ToUpper(), numberBase) + (int)increment.Increment * label;
            return ProviderHelper.ReplaceString(value, increment.StartPosition, increment.EndPosition, ProviderHelper.DecimalToBase(stepped, numberBase));
        }
    }
}
