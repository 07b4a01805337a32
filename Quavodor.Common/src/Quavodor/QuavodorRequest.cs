/*
 * Builds the JSON body for the tracker upload: the CSV text split into rows and fields, the file
 * name, a fileSize of 0 and the local UTC offset in minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Quavodor.Common.Quavodor
{
    public class QuavodorRequest
    {
        public string fileName { get; set; }
        public long fileSize { get; set; }
        public int timezoneOffset { get; set; }
        public List<List<string>> csv { get; set; }

        public static QuavodorRequest Create(string fileName, string csvData, string book)
        {
            return new QuavodorRequest
            {
                fileName = fileName,
                fileSize = 0,
                timezoneOffset = (int)DateTimeOffset.Now.Offset.TotalMinutes,
                csv = ConvertCsvToListArray(csvData)
            };
        }

        private static List<List<string>> ConvertCsvToListArray(string csvData)
        {
            var res = new List<List<string>>();
            var split = csvData.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
            foreach (var line in split)
                res.Add(Regex.Split(line, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)").ToList());
            return res;
        }
    }
}
