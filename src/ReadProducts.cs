/*
 * Reads the product description file ukcinstall from the install medium and answers questions
 * about its first product entry, or rewrites the file with a chosen product placed first.
 * ReadProductFile opens the file with retries, and DoRead parses it into Product values. Each
 * public query reparses the file on every call. CreateUkcInstallFile reads the same list and picks
 * the RU entry. CreateXmlFileSequence then writes that entry first and every other one after it
 * through WriteProductEntry, using element names that the reader recognises.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Xml;

using Ixvera.Proglibs.Dus;

namespace Ixvera.Stushd.InstallService
{
    public class ReadProducts
    {
        /// <summary>
        /// A value type, so list Contains compares all fields and every Add stores a copy; Cdrom
        /// and Source are filled in by the reader, not taken from the file.
        /// </summary>
        private struct Product
        {
            public string Name;
            public string Shortname;
            public string Family;
            public string Version;
            public string Bu;
            public bool Userinstall;
            public bool Cdrom;
            public string Source;
            public bool Keepjobs;
            public string Brand;
            public string PrismAsyncVersion;
        }

        private const string MUkcInstallFileName = "ukcinstall";

        private readonly string _mUkcInstallPath;

        public ReadProducts(string ukcInstallPath)
        {
            Dus.Trace1("construct: " + ukcInstallPath);
            _mUkcInstallPath = ukcInstallPath;
        }

        /// <summary>
        /// Matches RU exactly and case-sensitively on the first entry, unlike CreateUkcInstallFile,
        /// which ignores case.
        /// </summary>
        public bool IsRipUnitProduct()
        {
            Boolean isRipUnitProduct = false;

            Product firstEntry = ReadFirstEntryProductFile();
            if (firstEntry.Shortname == "RU")
            {
                isRipUnitProduct = true;
            }
            return isRipUnitProduct;
        }

        /// <summary>
        /// True only when the first entry's short name is exactly NIAGARA.
        /// </summary>
        public bool IsMasterProduct()
        {
            Boolean isMasterProduct = false;
            Product firstEntry = ReadFirstEntryProductFile();
            if (firstEntry.Shortname == "NIAGARA")
            {
                isMasterProduct = true;
            }
            return isMasterProduct;
        }


        public string GetPrismaSyncVersionOfFirstEntry()
        {
            return ReadFirstEntryProductFile().PrismAsyncVersion;
        }
        public string GetVersionOfFirstEntry()
        {
            return ReadFirstEntryProductFile().Version;
        }

        public bool GetKeepJobsOfFirstEntry()
        {
            return ReadFirstEntryProductFile().Keepjobs;
        }

        public string GetShortnameOfFirstEntry()
        {
            return ReadFirstEntryProductFile().Shortname;
        }

        /// <summary>
        /// Makes five attempts 100 ms apart, about half a second in all, because the medium may
        /// still be mounting. A missing file or a thrown exception uses up an attempt. Once the
        /// file opens, DoRead's result is returned at once, and that result is null when parsing
        /// failed. After five misses it returns null.
        /// </summary>
        private List<Product> ReadProductFile()
        {
            int retry = 5;

            Dus.Trace1("ReadProductFile: " + _mUkcInstallPath + MUkcInstallFileName);

            while (retry > 0)
            {
                try
                {
                    if (File.Exists(_mUkcInstallPath + MUkcInstallFileName))
                    {
                        List<Product> productList;
                        // Opening with FileShare.Read lets other readers keep the file open at the
                        // same time.
                        using (Stream stream = File.Open(_mUkcInstallPath + MUkcInstallFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            productList = DoRead(stream, true, _mUkcInstallPath);
                        }
                        return productList;
                    }
                    Dus.Trace1(retry + " ukcinstall not found on " + _mUkcInstallPath);
                }
                catch (Exception ex)
                {
                    Dus.Trace1(retry + " ReadProducts.ReadProductFile threw an exception: " + ex);
                }
                retry--;

                //wait for ukcinstall to be mounted
                Thread.Sleep(100);
            }
            return null;
        }

        /// <summary>
        /// Every public query lands here, so each one reopens and reparses the file. A missing or
        /// unparsable file or an empty list is logged and answered with a default Product, whose
        /// fields are null or false.
        /// </summary>
        private Product ReadFirstEntryProductFile()
        {
            Dus.Trace1("ReadFirstEntryProductFile: " + _mUkcInstallPath);

            List<Product> productList = ReadProductFile() ?? new List<Product>();
            if (!productList.Any())
            {
                Dus.Trace1("Error No product entry found on: " + _mUkcInstallPath);
            }
            return productList.FirstOrDefault();
        }

        /// <summary>
        /// Scans for Product elements and copies recognised child values into one Product, matching
        /// child names case-insensitively. The inner loop reads on to the end of the document, so
        /// later Product elements are also handled there, each starting from a new Product. At each
        /// Product end tag, the current values are stored if no equal entry is in the list yet. Any
        /// parse error returns null.
        /// </summary>
        private List<Product> DoRead(Stream mystream, bool cdrom, string source)
        {
            try
            {
                List<Product> productList = new List<Product>();
                using (XmlTextReader reader = new XmlTextReader(mystream))
                {
                    // With no resolver, external entities and DTDs referenced by the file are not
                    // fetched.
                    reader.XmlResolver = null;
                    Product product = new Product();
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            string xmlName = reader.Name;
                            switch (xmlName)
                            {
                                case "CDVersion":
                                    break;
                                case "Product":
                                {
                                    Dus.Trace1("Read ukcinstall Product");
                                    while (reader.Read())
                                    {
                                        XmlNodeType nType = reader.NodeType;
                                        if (nType == XmlNodeType.Element)
                                        {
                                            // Lowercased so that tags such as ShortName and
                                            // PRISMAsyncVersion, as written by WriteProductEntry,
                                            // match these cases.
                                            xmlName = reader.Name.ToLower();
                                            switch (xmlName)
                                            {
                                                case "product":
                                                    // Cdrom and Source stay set, so Contains below
                                                    // still finds an equal earlier entry.
                                                    product = new Product { Cdrom = cdrom, Source = source };
                                                    break;
                                                case "name":
                                                    product.Name = reader.ReadString();
                                                    break;
                                                case "shortname":
                                                    product.Shortname = reader.ReadString();
                                                    break;
                                                case "brand":
                                                    product.Brand = reader.ReadString();
                                                    break;
                                                // The file's code element feeds Family.
                                                case "code":
                                                    product.Family = reader.ReadString();
                                                    break;
                                                case "version":
                                                    product.Version = reader.ReadString();
                                                    break;
                                                case "cinst":
                                                    // Only an exact Y counts as true; any other text,
                                                    // including a lowercase y, gives false.
                                                    product.Userinstall = (reader.ReadString() == "Y");
                                                    break;
                                                case "prismasyncversion":
                                                    product.PrismAsyncVersion = reader.ReadString();
                                                    break;
                                                case "section":
                                                    product.Bu = reader.ReadString();
                                                    break;
                                                case "keepjobs":
                                                    product.Keepjobs = (reader.ReadString() == "Y");
                                                    break;
                                            }
                                        }
                                        if (nType == XmlNodeType.EndElement && reader.Name.ToLower() == "product" && !productList.Contains(product))
                                        {
                                            // Cdrom and Source come from the caller, not the file.
                                            product.Cdrom = cdrom;
                                            product.Source = source;
                                            productList.Add(product);
                                            Dus.Trace1("name: " + product.Name + " shortname: " + product.Shortname + " version: " + product.Version + " " + product.PrismAsyncVersion);
                                        }
                                    }
                                }
                                    break;
                            }
                        }
                    }
                }
                return productList;
            }
            catch (Exception ex)
            {
                Dus.Trace1("ReadProducts.DoRead threw an exception: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Deletes any existing file at the destination, then writes a CD root with version 1.0.
        /// The chosen product comes first, followed by every other product whose Name differs.
        /// Exceptions are logged here and not passed on.
        /// </summary>
        private void CreateXmlFileSequence(string ukcFilePathDest, Product productspec, IEnumerable<Product> allproducts)
        {
            try
            {
                if (File.Exists(ukcFilePathDest))
                {
                    File.Delete(ukcFilePathDest);
                }
                // A null encoding makes the writer use UTF-8.
                using (XmlTextWriter objXmlTextWriter = new XmlTextWriter(ukcFilePathDest, null))
                {
                    objXmlTextWriter.Formatting = Formatting.Indented;
                    objXmlTextWriter.WriteStartElement("CD");

                    objXmlTextWriter.WriteStartElement("CDVersion");
                    objXmlTextWriter.WriteString("1.0");
                    objXmlTextWriter.WriteEndElement();

                    WriteProductEntry(objXmlTextWriter, productspec);

                    foreach (Product product in allproducts)
                    {
                        // The comparison is by Name, so any entry sharing the selected product's
                        // Name is not written a second time.
                        if (product.Name != productspec.Name)
                        {
                            WriteProductEntry(objXmlTextWriter, product);
                        }
                    }

                    objXmlTextWriter.Flush();
                    objXmlTextWriter.Close();
                }
            }

            catch (Exception ex)
            {
                Dus.Trace1("ReadProducts.SetXMLfileSequence threw an exception: " + ex);
            }
        }

        /// <summary>
        /// Writes one Product element using the child names DoRead expects. Family, Cdrom and
        /// Source are not written, so they do not survive a round trip. An empty Brand is replaced
        /// by a fixed default, and disk count, disk number and FAT32 are always written as 1, 1 and
        /// N.
        /// </summary>
        private void WriteProductEntry(XmlTextWriter objXmlTextWriter, Product productspec)
        {
            try
            {
                objXmlTextWriter.WriteStartElement("Product");

                objXmlTextWriter.WriteStartElement("Name");
                objXmlTextWriter.WriteString(productspec.Name);
                objXmlTextWriter.WriteEndElement();

                objXmlTextWriter.WriteStartElement("ShortName");
                objXmlTextWriter.WriteString(productspec.Shortname);
                objXmlTextWriter.WriteEndElement();

                objXmlTextWriter.WriteStartElement("Version");
                objXmlTextWriter.WriteString(productspec.Version);
                objXmlTextWriter.WriteEndElement();

                objXmlTextWriter.WriteStartElement("Section");
                objXmlTextWriter.WriteString(productspec.Bu);
                objXmlTextWriter.WriteEndElement();

                objXmlTextWriter.WriteStartElement("Brand");
                objXmlTextWriter.WriteString(string.IsNullOrEmpty(productspec.Brand) ? "Ixvera" : productspec.Brand);
                objXmlTextWriter.WriteEndElement();

                objXmlTextWriter.WriteStartElement("CInst");
                // Booleans are written as Y or N, the only forms DoRead turns back into true or
                // false.
                objXmlTextWriter.WriteString(productspec.Userinstall ? "Y" : "N");
                objXmlTextWriter.WriteEndElement();

                objXmlTextWriter.WriteStartElement("KeepJobs");
                objXmlTextWriter.WriteString(productspec.Keepjobs ? "Y" : "N");
                objXmlTextWriter.WriteEndElement();

                objXmlTextWriter.WriteStartElement("PRISMAsyncVersion");
                objXmlTextWriter.WriteString(productspec.PrismAsyncVersion);
                objXmlTextWriter.WriteEndElement();

                objXmlTextWriter.WriteStartElement("NumberOfDisks");
                objXmlTextWriter.WriteString("1");
                objXmlTextWriter.WriteEndElement();

                objXmlTextWriter.WriteStartElement("Disk");
                objXmlTextWriter.WriteString("1");
                objXmlTextWriter.WriteEndElement();

                objXmlTextWriter.WriteStartElement("FAT32");
                objXmlTextWriter.WriteString("N");
                objXmlTextWriter.WriteEndElement();

                objXmlTextWriter.WriteEndElement();
            }
            catch (Exception ex)
            {
                Dus.Trace1("WriteProductEntry threw an exception: " + ex);
            }
        }

        /// <summary>
        /// Rebuilds the install file at ukcFilePathDest from the current one, with the RU entry
        /// first. The short name match ignores case, and the last RU entry wins. With no RU entry,
        /// a default Product with null fields is written first. When the current file can't be
        /// read, the destination is left as it is and the result is false; otherwise it is true
        /// whenever no exception reaches this method, since write errors are handled inside
        /// CreateXmlFileSequence.
        /// </summary>
        public bool CreateUkcInstallFile(string selectedProductString, string ukcFilePathDest)
        {
            Dus.Trace1("CreateUkcInstallFile: " + ukcFilePathDest);
            try
            {

                //read product items
                List<Product> productList = ReadProductFile();
                // find entry to execute.
                Product selectedProduct = new Product();
                if (productList != null)
                {
                    foreach (Product product in productList)
                    {
                        if (product.Shortname?.ToLower() == "ru")
                        {
                            selectedProduct = product;
                        }
                    }
                }
                else
                {
                    return false;
                }
                CreateXmlFileSequence(ukcFilePathDest, selectedProduct, productList);

                return true;
            }
            catch (Exception ex)
            {
                Dus.Trace1("ReadProducts.CreateUKCInstallFile threw an exception: " + ex);
                return false;
            }
        }
    }
}
