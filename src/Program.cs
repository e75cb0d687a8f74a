/*
 * Imports listing text files from a folder into a SQL Server database, one file at a time in
 * creation order. Main picks the files and moves each into a processed subfolder after
 * ProcessAgentData has parsed it. The parser splits each file into agent-level properties and
 * per-listing property sets. For each listing it inserts a jobs row, links or creates an entities
 * row, and writes attribute rows through AddJEV. All database work goes through GetDataTable and
 * ExecuteSQL, which open a fresh connection per attempt using the shared connectionString and
 * retry on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using System.Text.RegularExpressions;
using System.IO;
using System.Diagnostics;

namespace RTAgentDeep
{
    class Program
    {
        /// <summary>
        /// Runs once over the folder and then exits; nothing here loops or watches for new files.
        /// </summary>
        private static void Main(string[] args)
        {
            // The first command-line argument, when present, replaces the default folder held in
            // readyDir.
            if (args.Length > 0) readyDir = args[0];
            DirectoryInfo readyDirInfo = new DirectoryInfo(readyDir);

            // Sorting by CreationTime puts the oldest file first, so listings are imported in the
            // order their files were created.
            var olderFiles = readyDirInfo.GetFiles("*.txt").OrderBy(p => p.CreationTime).ToArray();
            foreach (var fi in olderFiles)
            {
                // The newest file is never processed and stays in place for a later run; with a
                // single file in the folder nothing is imported. The comparison works by reference
                // because fi and Last() come from the same array.
                if (fi == olderFiles.Last()) return;
                string[] lines = File.ReadAllLines(fi.FullName);
                ProcessAgentData(lines);

                // The file is moved only after ProcessAgentData returns, so a file whose import
                // throws stays in the folder for the next run. File.Move does not create
                // directories, so the processed subfolder must already exist.
                File.Move(fi.FullName, Path.Combine(fi.DirectoryName, "processed", fi.Name));

            }

        }


        /// <summary>
        /// Expects lines of the form key: value or key:TAB value. Lines before the first listing_id
        /// line describe the agent and fill single_props. Each listing_id line starts a new
        /// property set in agent_parts that collects the lines up to the next listing_id. Each
        /// listing set is then written to the database with the agent properties merged in.
        /// </summary>
        private static void ProcessAgentData(string[] lines)
        {

                // Counts the listings of this file; count - 1 is stored as the listing's
                // zero-based position in the indonpage column.
                int count = 0;            

                Dictionary<string, string> agent_part_props = new Dictionary<string, string>();                
                bool begin_agent_part = false;
                var single_props = new Dictionary<string, string>();
                var agent_parts = new List<Dictionary<string, string>>();

                foreach (var e in lines)
                {
                    // A listing_id line switches the parser into listing mode for the rest of the
                    // file. The new dictionary is added to agent_parts before it is filled, so
                    // later lines land in it through agent_part_props.
                    if (e.StartsWith("listing_id:"))
                    {
                        begin_agent_part = true;
                        agent_part_props = new Dictionary<string, string>();
                        agent_parts.Add(agent_part_props);

                        agent_part_props.Add("listing_id", e.Replace("listing_id: ", ""));
                    }
                    else
                    {
                        if (!begin_agent_part)
                        {
                            // Splits on colon-space first and falls back to colon-tab. For City:
                            // Austin the key is City and the value is Austin, obtained by removing
                            // key plus separator from the line. A line with neither separator is
                            // dropped here, and a repeated key keeps its first value.
                            string[] parts = e.Split(new string[] { ": " }, StringSplitOptions.None);
                            if (parts.Length < 2) parts = e.Split(new string[] { ":\t" }, StringSplitOptions.None);
                            if (!single_props.ContainsKey(parts[0]) && parts.Length>1) 
                                single_props.Add(parts[0], e.Replace(parts[0] + ": ", "").Replace(parts[0] + ":\t", ""));
                        }
                        else
                        {
                            // Same split as above but without the length check, so a line with
                            // neither separator is stored with the whole line as both key and
                            // value; a repeated key keeps its first value.
                            string[] parts = e.Split(new string[] { ": " }, StringSplitOptions.None);
                            if (parts.Length < 2) parts = e.Split(new string[] { ":\t" }, StringSplitOptions.None);
                            if (!agent_part_props.ContainsKey(parts[0]))
                                agent_part_props.Add(parts[0], e.Replace(parts[0] + ": ", "").Replace(parts[0] + ":\t", ""));
                        }
                    }
                }

                


                // Name must be present in the agent section or the indexer throws. One pass of
                // Replace turns each double space into one, so Jane  Doe becomes Jane Doe; the
                // result is later stored as agent_name and seller_agent_name.
                string first_name_last_name = single_props["Name"].Replace("  ", " ").Trim();



                string first_name_last_name_match = "zzz no single name match";
                
                if (first_name_last_name.Contains(' '))
                {
                    first_name_last_name_match = first_name_last_name.Split(' ')[1] + " " + first_name_last_name.Split(' ')[0];
                }


                string match = "%" + first_name_last_name_match.Replace(" ", "%") + "%";

                bool first_listing = true;
                // Each listing is handled on its own. detailpageURL, PropertyPrice and
                // PropertyStatus must exist in every listing, or the indexer throws and aborts the
                // rest of the file.
                foreach (var d in agent_parts)
                {



                    bool job_inserted = false;

                    // Despite its name, this value is written to jobs.infosourceid and used in the
                    // lookup below; the job's own id is kept in updateid.
                    int jobid = -19;

                    // Backslashes are stripped from the relative path before the host prefix is
                    // added, so \/a\/b becomes /a/b. The result is the key used to find jobs and
                    // entities rows.
                    string url = "http://www.realtor.com" + d["detailpageURL"].Replace("\\", "");


                    string price = d["PropertyPrice"];

                    string newstatus;
                    // Checked in order: a status containing the quoted phrase for sale becomes
                    // active even if it also contains sold, and anything with neither becomes not
                    // for sale.
                    if (d["PropertyStatus"].Contains("\"for sale\""))
                    {
                        newstatus = "active";
                    }
                    else
                  if (d["PropertyStatus"].Contains("sold"))
                    {
                        newstatus = "sold";
                    }
                    else
                    {
                        newstatus = "not for sale";
                    }


                    


                    string updateid = "";


                    // Stays -99 when no entity row is found or created; the new-job insert stores
                    // it as forentityid until the update further down.
                    string entityid_forpublish = "-99";




                    int round = 0;



                    // Finds the most recent jobs row for this url and source, used only to decide
                    // which state value the new row gets.
                    DataTable tdj = GetDataTable("select top 1 * from jobs where url='" + url.Replace("'", "''") + "' and infosourceid="+jobid+" order by id desc");
                    // Keeps the whole-number part, so $1,250,000.00 becomes 1250000. Text that
                    // does not parse as an int, including values above int.MaxValue such as
                    // 3000000000, becomes 0.
                    price = price.Replace(",", "").Replace("$", "").Split('.')[0].Trim();
                    int result = 0;
                    if (!int.TryParse(price, out result))
                    {
                        price = "0";
                    }




                    count++;
                    // Both branches insert a new jobs row and read its id back with select
                    // @@identity. The new row gets state 1 when this url had no earlier job, and 3
                    // otherwise.
                    if (tdj.Rows.Count == 0)
                    {
                        tdj = GetDataTable("insert into jobs (state,URL,projectID,infosourceid,round,page,indonpage,forentityid,price,listingstatus) values (1,'"
                            + url.Replace("'", "''") + "','7'," + jobid + ","+ round + ",1," + (count - 1) + ",'" + entityid_forpublish + "','" + price + "','" + newstatus + "');select @@identity");

                        Console.WriteLine(DateTime.Now.Second + ": new $" + price + " - " + count + " - "+newstatus);


                        // updateid becomes the new job's id and is used for every later update and
                        // attribute row of this listing.
                        updateid = tdj.Rows[0][0].ToString();
                        job_inserted = true;
                    }
                    else
                    {
                        updateid = tdj.Rows[0][0].ToString();
                        tdj = GetDataTable("insert into jobs (state,URL,projectID,infosourceid,round,page,indonpage,forentityid,price,listingstatus) values (3,'"
                            + url.Replace("'", "''") + "','7'," + jobid + "," + round + ",1," + (count - 1) + ",'-99','" + price + "','" + newstatus + "');select @@identity");


                        Console.WriteLine(DateTime.Now.Second + ": update $" + price + " - " + count + " - " + newstatus);

                        job_inserted = true;

                        updateid = tdj.Rows[0][0].ToString();
                    }


                    if (true)
                    {
                        // One entities row per url ties the jobs of the same listing together
                        // through besturlid.
                        DataTable tde = GetDataTable("select * from entities where url='" + url.Replace("'", "''") + "'");
                        if (tde.Rows.Count == 0)
                        {

                            try
                            {

                                // A failed insert is swallowed, leaving entityid_forpublish at -99
                                // for the updates that follow.
                                DataTable tde1 = GetDataTable("insert into entities (url,bestURLID,state) values ('" + url.Replace("'", "''") + "'," + updateid + ",1); select @@identity");
                                entityid_forpublish = tde1.Rows[0][0].ToString();

                            }
                            catch (Exception)
                            {

                            }
                        }
                        else
                        {
                            entityid_forpublish = tde.Rows[0]["id"].ToString();

                            // For a known entity, the job it currently points to via besturlid
                            // gets the latest price and status before besturlid is moved to the
                            // new job below.
                            ExecuteSQL("update jobs set price='" + price.Replace("'", "''") + "',listingstatus='" + newstatus.Replace("'", "''") + "' where id=" + tde.Rows[0]["besturlid"].ToString());


                        }

                        // Links the new job to its entity.
                        ExecuteSQL("update jobs set forentityid='" + entityid_forpublish + "' where id=" + updateid);
                    }











                    // Snapshot of the new job's attribute rows. AddJEV looks up attributetypeid
                    // here to choose between update and insert. The table is not refreshed after
                    // inserts, which holds up because each attribute type is written at most once
                    // per listing.
                    DataTable td = GetDataTable("select * from  JobsAttributesValues where jobid="+updateid);


                    

                    // Listing values win; the agent-level State fills in only when the listing has
                    // none.
                    if (!d.ContainsKey("State") && single_props.ContainsKey("State")) d.Add("State", single_props["State"]);


                    if (!d.ContainsKey("url")) d.Add("url", url);

                    if (d.ContainsKey("PhotoUrl")) d["PhotoUrl"] = d["PhotoUrl"].Replace("\\","");

                    if (d.ContainsKey("JsonData"))
                    {
                        if (Regex.IsMatch(d["JsonData"], @"MLS #:\s+([^)]+)"))
                        {
                            // Takes the text after MLS #: and any whitespace, up to the next
                            // closing parenthesis, so (MLS #: 12345) yields 12345.
                            if (!d.ContainsKey("mls")) d.Add("mls", Regex.Match(d["JsonData"], @"MLS #:\s+([^)]+)").Groups[1].Captures[0].Value);
                        }
                    }

                    

                        // Keys added with Add throw ArgumentException if the listing already had a
                        // line with the same key, so these names must not appear as keys in the
                        // input files.
                        d.Add("sourcesite", "realtor");
                        // Each call maps one dictionary key to one attribute type; a key that is
                        // absent or blank is skipped inside AddJEV.
                        AddJEV(td, (int)attributesValues.advertiser_company, d, "sourcesite", updateid);
                        AddJEV(td, (int)attributesValues.real_estate_url, d, "url", updateid);
                        AddJEV(td, (int)attributesValues.street_address, d, "address", updateid);
                        AddJEV(td, (int)attributesValues.city, d, "City", updateid);
                        AddJEV(td, (int)attributesValues.state, d, "State", updateid);
                        AddJEV(td, (int)attributesValues.zipcode, d, "Zip", updateid);
                        AddJEV(td, (int)attributesValues.latitude, d, "Latitude", updateid);
                        AddJEV(td, (int)attributesValues.longitude, d, "Longitude", updateid);
                        AddJEV(td, (int)attributesValues.price, d, "PropertyPrice", updateid);
                        AddJEV(td, (int)attributesValues.beds, d, "bed", updateid);
                        AddJEV(td, (int)attributesValues.baths, d, "bath", updateid);
                        AddJEV(td, (int)attributesValues.sqft_of_the_property, d, "ListingSqft", updateid);
                        AddJEV(td, (int)attributesValues.year_build, d, "YearBuilt", updateid);
                        AddJEV(td, (int)attributesValues.mls, d, "mls", updateid);

                        AddJEV(td, (int)attributesValues.advertiser_photo, d, "PhotoUrl", updateid);

                        d.Add("agent_part", "Represented Seller");
                        AddJEV(td, (int)attributesValues.agent_part, d, "agent_part", updateid);

                        d.Add("status", newstatus);
                        AddJEV(td, (int)attributesValues.status, d, "status", updateid);

                        AddJEV(td, (int)attributesValues.dateposted, d, "RecentActivityDate", updateid);

                        // Agent-level properties are copied into the listing dictionary under new
                        // names, because AddJEV reads only from d.
                        d.Add("agent_name", first_name_last_name);
                        if (single_props.ContainsKey("OfficeName")) d.Add("agent_office", single_props["OfficeName"]);


                        if (single_props.ContainsKey("AboutMe")) d.Add("agent_about_me", single_props["AboutMe"]);
                        // The exact string for an empty list is skipped; otherwise the list markup
                        // and the surrounding quotes and brackets are trimmed off.
                        if (single_props.ContainsKey("Languages"))
                            if (single_props["Languages"] != "[<br/>  \"\"<br/>]")
                                d.Add("agent_languages", single_props["Languages"].Replace("[<br/>", "").Trim().Trim('\"').Trim('[').Trim(']'));
                        if (single_props.ContainsKey("YearsOfExperience")) d.Add("agent_experience", single_props["YearsOfExperience"]);
                        if (single_props.ContainsKey("WebsiteUrl")) d.Add("agent_website", single_props["WebsiteUrl"].Replace("\\",""));
                        if (single_props.ContainsKey("AgentPhotoUrl")) d.Add("agent_image", single_props["AgentPhotoUrl"]);

                        AddJEV(td, (int)attributesValues.agent_name, d, "agent_name", updateid);
                        AddJEV(td, (int)attributesValues.agent_office, d, "agent_office", updateid);
                        AddJEV(td, (int)attributesValues.agent_website, d, "agent_website", updateid);




                        AddJEV(td, (int)attributesValues.logo, d, "agent_image", updateid);


                        AddJEV(td, (int)attributesValues.agent_languages, d, "agent_languages", updateid);
                        AddJEV(td, (int)attributesValues.agent_about_me, d, "agent_about_me", updateid);
                        AddJEV(td, (int)attributesValues.agent_experience, d, "agent_experience", updateid);



                        d.Add("seller_agent_name", first_name_last_name);
                        if (single_props.ContainsKey("OfficeName")) d.Add("seller_agent_office", single_props["OfficeName"]);

                        AddJEV(td, (int)attributesValues.seller_agent_name, d, "seller_agent_name", updateid);
                        AddJEV(td, (int)attributesValues.seller_office, d, "seller_agent_office", updateid);





                        // Builds one text from the business fields plus Title, Slogan and
                        // Designations. With PrimaryBusiness Residential, SecondaryBusiness
                        // Commercial and Title Broker, the result is field of busines:
                        // Residential, Commercial, a line break, then Title: Broker and a line
                        // break. Without business fields, the Title, Slogan and Designations lines
                        // are stored alone with no prefix.
                        string agent_specialities = "";


                        if (single_props.ContainsKey("Title")) 
                            if (single_props["Title"] != "") agent_specialities += "Title: " + single_props["Title"].Replace("[<br/>", "").Trim().Trim('\"').Trim('[').Trim(']').Replace("\r\n", "<br/>") + "\r\n";
                        if (single_props.ContainsKey("Slogan")) 
                            if (single_props["Slogan"] != "") agent_specialities += "Slogan: " + single_props["Slogan"].Replace("[<br/>", "").Trim().Trim('\"').Trim('[').Trim(']').Replace("\r\n", "<br/>") + "\r\n";
                        if (single_props.ContainsKey("Designations")) 
                            if (single_props["Designations"] != "[<br/>  \"\"<br/>]") 
                                agent_specialities += "Designations: " + single_props["Designations"].Replace("[<br/>", "").Trim().Trim('\"').Trim('[').Trim(']').Replace("\r\n", "<br/>") + "\r\n";  

                        string business = "";
                        if (single_props.ContainsKey("PrimaryBusiness"))
                            if (single_props["PrimaryBusiness"] != "[<br/>  \"\"<br/>]") business = (single_props["PrimaryBusiness"].Replace("[<br/>", "").Replace("<br/>", "").Trim().Trim('\"').Trim('[').Trim(']').Trim('\r').Trim('\n').Replace("\r\n", "<br/>") );
                        if (single_props.ContainsKey("SecondaryBusiness"))
                            if (single_props["SecondaryBusiness"] != "[<br/>  \"\"<br/>]") business += (business != "" ? ", " : "") + (single_props["SecondaryBusiness"].Replace("[<br/>", "").Trim().Trim('\"').Trim('[').Trim(']').Replace("\r\n", "<br/>"))+"\r\n";
                        if (business != "") business = "field of busines: " + business;
                        if (agent_specialities != "") business += agent_specialities;
                        if (business != "")
                        {
                            // Removes all double quotes, turns comma-br pairs into comma-space and
                            // halves double spaces before the value is stored.
                            business = business.Replace("\"", "").Replace(",<br/>", ", ").Replace("  ", " ");
                            d.Add("agent_specialities", business);

                            AddJEV(td, (int)attributesValues.agent_specialities, d, "agent_specialities", updateid);




                        }





                        if (single_props.ContainsKey("Email")) d.Add("agent_email", single_props["Email"]);
                        if (single_props.ContainsKey("OfficePhone")) d.Add("office_phone", single_props["OfficePhone"].Replace("<br/>", "").Replace("\"", "").Trim().Trim('\"').Trim('[').Trim(']').Replace("\r\n", "<br/>"));
                        if (single_props.ContainsKey("RealtorType")) d.Add("agent_type", single_props["RealtorType"]);

                        if (single_props.ContainsKey("ProfilePhones"))
                        {
                            // Captures the text after Mobile~ up to the next double quote, so
                            // "Mobile~555-0100" yields 555-0100. Without a Mobile entry, no mobile
                            // attribute is written.
                            if (Regex.IsMatch(single_props["ProfilePhones"], @"Mobile~([^\""]+)"))
                            {


                                string phone = Regex.Match(single_props["ProfilePhones"], @"Mobile~([^\""]+)").Groups[1].Captures[0].Value;

                                d.Add("agent_mobile_phone", phone);


                                AddJEV(td, (int)attributesValues.agent_mobile_phone, d, "agent_mobile_phone", updateid);
                            }
                        }

                        AddJEV(td, (int)attributesValues.agent_email, d, "agent_email", updateid);
                        AddJEV(td, (int)attributesValues.office_phone, d, "office_phone", updateid);



                    // Both job branches set job_inserted, so this runs for every listing and
                    // points the entity at the newest job. If the entity insert failed, the where
                    // clause targets id -99.
                    if (job_inserted)
                    {
                        ExecuteSQL("update entities set state=3,besturlid=" + updateid + " where id=" + entityid_forpublish);
                    }


                    // Only after the first listing of the file, the thread sleeps 60000 * 10 ms,
                    // which is 600000 ms or ten minutes, before handling the rest.
                    if (first_listing)
                    {
                        System.Threading.Thread.Sleep(60000 * 10);

                        first_listing = false;
                    }
                }
             
        }

        /// <summary>
        /// Writes one attribute value for job jobid. It returns early when skey is absent, or when
        /// the value is empty once double quotes, backslashes, apostrophes and spaces are removed,
        /// so "" or a lone space is not stored. Otherwise it updates the first row in tdc with the
        /// same attributetypeid, setting datecreated to the server time, or it inserts a new row.
        /// Apostrophes are doubled for the SQL string literal.
        /// </summary>
        private static void AddJEV(DataTable tdc, int attributetypeid, Dictionary<string, string> l, string skey, string jobid)
        {
            if (!l.ContainsKey(skey)) return;
            string value = l[skey];
            if (value.Replace("\"", "").Replace("\\","").Replace("'","").Replace(" ", "") == "") return;


            DataRow[] foundValues = tdc.Select("attributetypeid=" + attributetypeid);

            if (foundValues.Count() > 0)
                ExecuteSQL("update jobsattributesvalues set value='" + value.Replace("'", "''") + "',datecreated=getdate() where id=" + foundValues[0]["id"]);
            else
                ExecuteSQL("insert into jobsattributesvalues (attributetypeid,jobid,value) values(" + attributetypeid + "," + jobid + ",'" + value.Replace("'", "''") + "')");



        }




        /// <summary>
        /// Shared by GetDataTable, ExecuteSQL and their error logging; every attempt opens its own
        /// connection with it.
        /// </summary>
        static string connectionString = "Data Source=.\\MSSQLSERVER2012;Initial Catalog=GCrawlerProduction;" + "Persist Security Info=True;User ID=sa;Password=YOUR_PASSWORD";

        /// <summary>
        /// Default folder scanned by Main, replaced by the first command-line argument.
        /// </summary>
        static string readyDir = @"D:\Projects\GalreNex\RTAgentDeep\ready";







        public static DataTable GetDataTable(string sql)
        {
            int i = 10;
            while (true)
            {
                i--;
                try
                {
                    using (SqlConnection conn = new SqlConnection(connectionString))
                    {
                        using (SqlCommand cmd = new SqlCommand(sql, conn))
                        {
                            try
                            {
                                conn.Open();
                                cmd.CommandTimeout = 120;
                                using (SqlDataReader dr = cmd.ExecuteReader())
                                {
                                    var dt = new DataTable();
                                    dt.Load(dr);
                                    conn.Close();
                                    return dt;
                                }
                            }
                            catch (Exception exx)
                            {
                                // i counts down from 10, so logging happens once, on the tenth
                                // failure, and writes the message, SQL text and stack trace to
                                // eventlog. Errors while logging fall to the outer catch, and
                                // later failures retry without logging.
                                if (i == 0)
                                {
                                    string errr = exx.Message + "\r\n" + sql + "\r\n" + exx.StackTrace;

                                    using (SqlConnection logConn = new SqlConnection(connectionString))
                                    {
                                        using (SqlCommand logCmd = new SqlCommand("insert into eventlog ([event]) values('err: " + errr.Replace("'", "''") + "')"
                                            , logConn))
                                        {
                                            logConn.Open();
                                            logCmd.ExecuteNonQuery();
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }


        }
        /// <summary>
        /// Uses the same retry and logging scheme as GetDataTable, but for statements whose rows
        /// are not read.
        /// </summary>
        public static void ExecuteSQL(string sql)
        {
            int i = 10;
            while (true)
            {
                i--;
                try
                {
                    using (SqlConnection conn = new SqlConnection(connectionString))
                    {
                        using (SqlCommand cmd = new SqlCommand(sql, conn))
                        {
                            try
                            {
                                cmd.CommandTimeout = 120;
                                conn.Open();
                                cmd.ExecuteNonQuery();
                                return;
                            }
                            catch (Exception exx)
                            {
                                if (i == 0)
                                {
                                    string errr = exx.Message + "\r\n" + sql + "\r\n" + exx.StackTrace;
                                    using (SqlConnection logConn = new SqlConnection(connectionString))
                                    {
                                        using (SqlCommand logCmd = new SqlCommand("insert into eventlog ([event]) values('err: " + errr.Replace("'", "''") + "')"
                                            , logConn))
                                        {
                                            logConn.Open();
                                            logCmd.ExecuteNonQuery();
                                        }
                                    }
                                }

                            }


                        }

                    }
                }
                catch (Exception)
                {

                }
            }
        }

    }
}
