/*
 * Logs a run line, prints the row count and every row of the done-lists query, and then prints the
 * two status checks and the configured neighbor percent. All of this goes through StatUtil against
 * whatever database its connection reaches.
 */
using System;
using System.Data;
using ListRunEndHandler.Utilities;

namespace ListRunEndHandler.Example
{
    /// <summary>
    /// Uses StatUtil as the end-of-list-run handler would. Arguments: a listing status and a list name.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Two arguments are required; with fewer, args[1] throws IndexOutOfRangeException
            // before anything is logged.
            StatUtil.ExecuteLog("example run for list '" + args[1] + "'");

            DataTable doneLists = StatUtil.GetDataTable(StatUtil.sqlDoneLists);
            Console.WriteLine(doneLists.Rows.Count + " done lists");
            foreach (DataRow row in doneLists.Rows)
                Console.WriteLine(string.Join(", ", row.ItemArray));

            Console.WriteLine("ListingStatusIsActive(\"" + args[0] + "\"): " + StatUtil.ListingStatusIsActive(args[0]));
            Console.WriteLine("ListIsOfActiveStatus(\"" + args[1] + "\"): " + StatUtil.ListIsOfActiveStatus(args[1]));
            Console.WriteLine("MinNeighborEqualityPercent: " + StatUtil.MinNeighborEqualityPercent);
        }
    }
}
