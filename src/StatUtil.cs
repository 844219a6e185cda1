/*
 * Runs SQL against a single SQL Server database for a crawler's list runs, logs events to the
 * console and an eventlog table, decides by substring rules whether a listing status or a list
 * name counts as active, and holds SQL templates for lists whose rounds are done, for missing or
 * newly seen URLs, and for neighbour-equality checks. Each database helper opens, uses and
 * disposes its own connection, so calls share no connection or transaction. Templates with {0}/{1}
 * placeholders must have them filled before the text reaches ExecuteSQL or GetDataTable.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;

namespace ListRunEndHandler.Utilities
{
    public static class StatUtil
    {

        /// <summary>
        /// Every database helper below builds its own SqlConnection from this one string.
        /// </summary>
        private static string connectionString = @"Data Source=.;Initial Catalog=GCrawlerProduction;Persist Security Info=True;User ID=sa;Password=<PASSWORD>";


        /// <summary>
        /// Runs a statement that returns no rows; the using blocks close the connection even when
        /// execution throws.
        /// </summary>
        public static void ExecuteSQL(string sql)
        {

            using (SqlConnection conn = new SqlConnection(connectionString))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                // A CommandTimeout of 0 makes ADO.NET wait without limit, so long batches like the
                // templates below are never cut off.
                cmd.CommandTimeout = 0;
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs a query and buffers the whole result in memory, so the returned table stays usable
        /// after the connection is disposed.
        /// </summary>
        public static DataTable GetDataTable(string sql)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                cmd.CommandTimeout = 0;
                conn.Open();
                using (SqlDataReader sdr = cmd.ExecuteReader())
                {
                    DataTable dt = new DataTable();
                    // Load reads the reader to the end; with several result sets it takes the
                    // first and moves on to the next.
                    dt.Load(sdr);
                    conn.Close();
                    return dt;
                }
            }
        }

        /// <summary>
        /// Echoes the event to the console before writing it, so the message is still printed if
        /// the database insert fails.
        /// </summary>
        public static void ExecuteLog(string sevent)
        {

            Console.WriteLine(sevent);

            using (SqlConnection conn = new SqlConnection(connectionString))
            using (SqlCommand cmd = new SqlCommand("insert into eventlog(event) values(@event)", conn))
            {
                // The text goes in as a parameter value, so quotes or other SQL characters in it
                // are stored as they are.
                cmd.Parameters.AddWithValue("@event", sevent);
                cmd.CommandTimeout = 0;
                conn.Open();
                cmd.ExecuteNonQuery();
            }

        }


        /// <summary>
        /// Lower-cases the status and tests substrings, so a null status throws here. "Pending",
        /// "Show" or "Current" anywhere makes it active. Otherwise "Active Under Contract" is
        /// active, while "Inactive" and "Not Active" are not, because both contain "active" but are
        /// excluded.
        /// </summary>
        public static bool ListingStatusIsActive(string status)
        {
            status = status.ToLower();
            return (status.Contains("pending") || status.Contains("show") || status.Contains("current"))
                || (status.Contains("active") && !status.Contains("inactive") && !status.Contains("not active"));
        }

        /// <summary>
        /// Lower-cases the name, so null throws. A name containing "realestateandhomes-search"
        /// always counts as active.
        /// </summary>
        public static bool ListIsOfActiveStatus(string infosourcename)
        {
            infosourcename = infosourcename.ToLower();

            // Otherwise the name needs "live" or "active" and none of "in", "not" or "un". Because
            // these are bare substrings, "Active Listings" is rejected: "listings" contains "in".
            return (
            (infosourcename.Contains("realestateandhomes-search"))
            ||
            ((infosourcename.Contains("live") && !infosourcename.Contains("in") && !infosourcename.Contains("not") && !infosourcename.Contains("un"))
            || (infosourcename.Contains("active") && !infosourcename.Contains("in") && !infosourcename.Contains("not") && !infosourcename.Contains("un"))
            )
            );
        }

        /// <summary>
        /// -1 marks "not yet read". The setting is loaded on first access and cached afterwards.
        /// </summary>
        private static int _MinNeighborEqualityPercent = -1;
        public static int MinNeighborEqualityPercent
        {
            get
            {

                if (_MinNeighborEqualityPercent == -1)
                {
                    // int.Parse throws if the appSettings key is missing or not an integer. The
                    // exception reaches the caller and nothing is cached.
                    _MinNeighborEqualityPercent = int.Parse(ConfigurationManager.AppSettings["MinNeighborEqualityPercent"]);
                }
                return _MinNeighborEqualityPercent;
            }
        }



        /// <summary>
        /// Returns one row per job of entity {0} and per attribute of the listed types. The left
        /// joins plus "or eav.id is null" keep jobs that have no attributes. IsBest is 1 on the job
        /// the entity points to as BestURLID. Rows come out ordered by job id.
        /// </summary>
        public static string sqlEntityAttributes =
            @"SELECT e.id EntityID
             , j.id JobID
             , j.url
             , case when e.BestURLID=j.id then 1 else 0 end IsBest
             , es.Name EntityStateName
             , js.Name JobStateName
             , e.dateupdated EntityUpdated
             , eav.AttributeTypeID, at.name, eav.value 
             , e.state EntityState
             , j.state JobState
             , e.DateImported ListingImported
             , j.DateCreated JobCreated
             , j.DateExecuted JobExecuted
             , inf.Name InfoSourceName
             , inf.Round InfoSourceRound
             , jt.Name JobTypeName
             , j.Round
             , j.Page
             , j.IndOnPage
             FROM
             entities e 
             inner join jobs j on j.ForEntityID=e.id
             left outer join jobsattributesvalues eav on eav.jobid=j.id
             left outer join attributetypes at on at.id=eav.attributetypeid
             left outer join InfoSources inf on inf.id=j.InfoSourceID
             left outer join JobTypes jt on jt.id=j.JobTypeID
             left outer join JobStates js on js.id=j.State
             left outer join EntityStates es on es.id=e.State
             WHERE e.id = {0}
             and (eav.AttributeTypeID in (1,2,4,8,19,86,81,82,83,84) or eav.id is null)
             order by j.id";

        /// <summary>
        /// For a fixed list and round, keeps the newest job per URL (max id) and numbers these rows
        /// by list, page and index into #tbl. It then pairs each row with the next one on the same
        /// page. A pair is reported with '!!!' when the index does not step by exactly one; for
        /// example, index 3 followed by 5 on page 2 is flagged. The temp table is dropped at the
        /// end.
        /// </summary>
        public static string sqlCheckListCoharent =
            @"SELECT  
ROW_NUMBER()  OVER(ORDER BY infosourceid,page,indonpage) ind,j.page,j.indonpage,j.InfoSourceID,j.url
into #tbl
from (select max(id) id
from (
select top 100 percent id,page,indonpage,url, InfoSourceID
from jobs 
where infosourceid=26331 and round=5 and page is not null 
order by id desc
) t group by url ) t1
inner join jobs j on j.id=t1.id

--select top 100 percent * from #tbl t order by infosourceid,page,indonpage

select * from (
select t2.InfoSourceID ,t2.url,t1.page p1,t2.page p2,
case when t1.indonpage+1<>t2.indonpage then '!!!' else '' end r,
t1.indonpage ind1,t2.indonpage ind2,t1.ind id1,t2.ind id2  from (
select top 100 percent * from #tbl
 t order by infosourceid,page,indonpage) t1
inner join 
(
select top 100 percent * from #tbl
t order by infosourceid,page,indonpage) t2
on t1.ind=t2.ind-1
and t1.InfoSourceID=t2.InfoSourceID 
and t1.page=t2.page
) t  
where r='!!!'

drop table #tbl

";
    
        public static string sqlDoneActiveLists =
            @"select ID, Name, Round, isnull(ProcessedRound,0) ProcessedRound,*
			from infosources 
            where isnull(processedround,0)<round-1
			and name like 'http://%'                        -- only active 
            order by Round-isnull(processedround,0) ";

        /// <summary>
        /// {0} is the current round and {1} the list id. Jobs from rounds 0 to {0}-1 whose URL no
        /// longer appears at or after {0} are shaped into rows with state 3, job type 10, the round
        /// negated and status 'not for sale'. They are then kept only when the entity's best-URL
        /// job has a ListingStatus mapped to Active=1. A URL seen in several earlier rounds yields
        /// one row per round. NOLOCK reads may include uncommitted rows.
        /// </summary>
        public static string sqlDoneActiveListUrls =
            @"
            select j.id jid,e.id eid , e.BestURLID BestURLID,j.ForEntityID ForEntityID  ,j.[URL] URL,3 state ,j.[ResultHash],j.[InfoSourceID],10 [jobtypeid],-j.[Round] [round],'not for sale' listingstatus
			into #tbljid
            from jobs j	with(nolock)								-- prev runs jobs
            inner join Entities e	with(nolock)						-- their entities
            on e.id=j.ForEntityID
			            where j.round <{0}	                        -- that exist in previous rounds
            and  j.round >=0                             -- and is not a prev missing that was confirmed as changed
            and j.infosourceid={1}	                    -- in the given list
            and j.url not in		                    -- and NOT found the last round
            (
            select url from jobs
            where Round>={0}
            and infosourceid={1}	                    -- from the same list
            )

			--select * from #tbljid 

			select j.* from #tbljid j
			inner join jobs j1 	with(nolock)
			on j1.id=j.BestURLID 
			and j1.ForEntityID=j.ForEntityID			-- their current best url
			inner join ListingStatus ls 	with(nolock)
			on j1.ListingStatus=ls.ListingStatus		-- it's noralized status

			and ls.Active=1								-- and are currently at an active status
	drop table #tbljid
";

        /// <summary>
        /// Single-query form of the same selection, with no temp table. It excludes round 0 (round
        /// &gt; 0), joins the best job through e.BestURLID directly, and leaves the job-type column
        /// unnamed.
        /// </summary>
        public static string sqlDoneActiveListUrls_o =
            @"	
            select j.[ForEntityID],j.[URL],3 state ,j.[ResultHash],j.[InfoSourceID],10,-j.[Round] [round],'not for sale' listingstatus
            from jobs j	with(nolock)								-- prev runs jobs
            inner join Entities e	with(nolock)						-- their entities
            on e.id=j.ForEntityID
			inner join jobs j1 	with(nolock)
			on j1.id=e.BestURLID 
			and j1.ForEntityID=j.ForEntityID			-- their current best url
			inner join ListingStatus ls 	with(nolock)
			on j1.ListingStatus=ls.ListingStatus		-- it's noralized status

            where j.round <{0}	                        -- that exist in previous rounds
            and  j.round >0                             -- and is not a prev missing that was confirmed as changed
            and j.infosourceid={1}	                    -- in the given list
			and ls.Active=1								-- and are currently at an active status
            and j.url not in		                    -- and NOT found the last round
            (
            select url from jobs
            where Round>={0}
            and infosourceid={1}	                    -- from the same list
            )";
      
        /// <summary>
        /// Like sqlDoneActiveLists but for every list regardless of name, ordered with the largest
        /// lag first.
        /// </summary>
        public static string sqlDoneLists =
            @"select ID, Name, Round, isnull(ProcessedRound,0) ProcessedRound
			from infosources 
            where isnull(processedround,0)<round-1
            order by round-isnull(processedround,0) desc";

        /// <summary>
        /// Inserts a state-1, job-type-6 copy of each best-URL job from rounds 1 to {0}-1 of list
        /// {1} whose URL is absent from round {0} exactly. Each copy keeps its source round.
        /// Running it twice inserts the copies twice.
        /// </summary>
        public static string sqlAddJobsForMissing =
            @"
            insert into jobs ([ForEntityID],[URL],[State],[ResultHash],[InfoSourceID],[JobTypeID],[Round])
            select j.[ForEntityID],j.[URL],1,j.[ResultHash],j.[InfoSourceID],6,j.[Round]
            from jobs j
            inner join Entities e 
            on e.BestURLID=j.ID                         -- The best ()leading ones
            where round <{0}	                        -- that exist in previous rounds
            and  round >0                               -- and is not a prev missing that was confirmed as changed
            and infosourceid={1}	                    -- in the given list, and possibly in lists which are subsets of this list
            and j.url not in		                    -- and NOT found the last round
            (
            select url from jobs
            where Round={0}
            and infosourceid={1}	                    -- from the same list
            )
                    ";

        /// <summary>
        /// Queues only the URLs that are new in round {0}: state-0 jobs of list {1} whose URL never
        /// appeared in an earlier round become state 1 with job type 8.
        /// </summary>
        public static string sqlEnqueuForExecution =
            @"
            update jobs set state=1,jobtypeid=8 where id in (select id 
            from jobs j
            where round ={0}		        	        -- that exist in this round
            and infosourceid={1}		                -- in the given list
            and j.state=0
            and j.url not in		                    -- and NOT found the previous rounds
            (
            select url from jobs
            where Round<{0}
            and infosourceid={1}		                -- from the same list
            ))";

        /// <summary>
        /// Fetches at most 100 unstarted jobs. Here {0} is the list id and {1} the round, the
        /// reverse of the templates above.
        /// </summary>
        public static string sqlJobsBulk =
           @"
            select top 100 *  from jobs where 
            infosourceid={0}
            and round={1}
            and state=0";


        /// <summary>
        /// For job {0}, finds the same URL in the previous round. If the current page is below 4
        /// and both page and index changed, it reports 100 outright. Otherwise it counts this
        /// round's jobs on pages ±1 at the same index and divides how many of those URLs sat near
        /// the old position by that count, using integer math: 2 of 3 gives 66. If no previous job
        /// exists, the nulls send it to the second branch, where nothing matches, giving 0.
        /// </summary>
        public static string sqlNeighborEquality =
            @"
            declare @jthis numeric(18,0)
            set @jthis={0}

            declare @jlast numeric(18,0)
            declare @infosourceid numeric(18,0)
            declare @thispage numeric(18,0)
            declare @lastpage numeric(18,0)
            declare @thisind numeric(18,0)
            declare @lastind numeric(18,0)
            declare @thisround numeric(18,0)
            declare @lastround numeric(18,0)
            declare @url nvarchar(250)

            select top 1 @infosourceid=InfoSourceID,@thispage=page,@url=url,@thisround=round,@thisind=indonpage
            from jobs 
            where id=@jthis

            set @lastround = @thisround -1

            select top 1 @jlast = id ,@lastpage=page,@lastind=indonpage
            from jobs 
            where url=@url
            and round=@lastround

            if @thispage<4 and @lastpage<>@thispage and @lastind<>@thisind
	            begin
		            -- low index pages which could be the only pages
		            -- on short lists are handled more suspiciasly
		            select 100 EqualityPercent,  'changed at low page ind' info
	            end
            else
            begin
	
	            select isnull(sum(accounted),0) * 100 / count(*) EqualityPercent
	            ,convert(nvarchar(50),count(*)) + ' acpected, '+ convert(nvarchar(50),isnull(sum(accounted),0)) + ' accounted' info
	             from 
	            (
		            select * from jobs j
		            where InfoSourceid = @infosourceid
		            and round=@thisround
		            and page>=@thispage-1 and page<=@thispage+1
		            and indonpage>=@thisind and indonpage<=@thisind
	            ) thisround
	            left outer join 
	            (
		            select url,1 accounted from jobs j
		            where InfoSourceid = @infosourceid
		            and round=@lastround 
		            and page>=@lastpage-1 and page<=@lastpage+1
		            and indonpage>=@lastind and indonpage<=@lastind
	            ) lastround
	            on lastround.url=thisround.url
            end
            ";
    }
}
