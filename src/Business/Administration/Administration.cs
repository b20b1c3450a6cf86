/*
 * Turns one row of a database view into HTML. GetPreviewReport reads the row with the given id
 * into a data set and renames the data set after the view, so the XML it produces has that root
 * element. It then loads an XSL stylesheet from the executing assembly's embedded resources and
 * applies it to the data set's XML. The factory and constructor only check that credentials are
 * present and keep no state.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Xsl;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;
using TrackIt.Utility.Common;

namespace TrackIt.Business.Administration
{
    public static class AdministrationFactory
    {
        public static Administration GetInstance(SecurityCredentials credentials)
        {
            return new Administration(credentials);
        }
    }

    public class Administration : IDisposable
    {
        public Administration(SecurityCredentials credentials)
        {
            ValueUtility.AssertNotNullObject("credentials", credentials);
        }

        /// <summary>
        /// The row of the view with that id, as a data set named after the view with one table,
        /// turned into HTML by the XSL embedded as resourceNamespace.xslName.
        /// </summary>
        public string GetPreviewReport(DBSession session, string resourceNamespace, string tableName, string viewName, string xslName, int id)
        {
            ValueUtility.AssertNotEmptyOrNullString("viewName", viewName);
            ValueUtility.AssertNotEmptyOrNullString("xslName", xslName);

            DataSet dataSet;
            using (DataAccess dataAccess = DataAccessFactory.GetInstance())
            {
                // The view name is placed into the SQL text while the id travels as parameter @p0.
                dataSet = dataAccess.ExecuteSQLQueryAsDataSet(session, "select * from " + viewName + " where Id = @p0", tableName, true, id);
            }
            dataSet.DataSetName = viewName;

            var transform = new XslCompiledTransform();
            using (Stream xsl = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceNamespace + "." + xslName))
            {
                // GetManifestResourceStream returns null for an unknown resource name, which this
                // assertion reports under the XSL name.
                ValueUtility.AssertNotNullObject(xslName, xsl);
                transform.Load(XmlReader.Create(xsl));
            }
            using (var writer = new StringWriter())
            {
                transform.Transform(XmlReader.Create(new StringReader(dataSet.GetXml())), null, writer);
                return writer.ToString();
            }
        }

        public void Dispose()
        {
        }
    }
}
