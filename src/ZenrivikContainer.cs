/*
 * Keeps container records in an in-memory list and finds them by Name. Records are added without
 * checks, so duplicate names can coexist, and lookup and removal then act only on the first match
 * in insertion order.
 */
namespace ZALREREN
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class ZenrivikContainer
    {
        public string Name { get; set; }
        public string Name64 { get; set; }
        public string Path { get; set; }
        public string InnerData { get; set; }
        public DateTime CreateDate { get; set; }
        public CntStat Status { get; set; }

        public ZenrivikContainer(string name, string name64, string path, string innerData, DateTime createDate, CntStat status)
        {
            this.Name = name;
            this.Name64 = name64;
            this.Path = path;
            this.InnerData = innerData;
            this.CreateDate = createDate;
            this.Status = status;
        }
    }

    public class ZenrivikCntStore
    {
        /// <summary>
        /// Public and returned as-is by GetAll, so callers can change the store's contents
        /// directly.
        /// </summary>
        public List<ZenrivikContainer> zenrivikContainers = new List<ZenrivikContainer>();

        public List<ZenrivikContainer> GetAll()
        {
            return this.zenrivikContainers;
        }

        public void AddCnt(ZenrivikContainer newItem)
        {
            this.zenrivikContainers.Add(newItem);
        }

        public void RemoveCnt(string name)
        {
            // With no match removeItem is null and Remove finds nothing to drop, so an unknown
            // name changes nothing.
            ZenrivikContainer removeItem = zenrivikContainers.FirstOrDefault(x => x.Name == name);
            this.zenrivikContainers.Remove(removeItem);
        }

        public ZenrivikContainer GetCnt(string name)
        {
            // Returns null when no record's Name matches; the string comparison is exact and
            // case-sensitive.
            return zenrivikContainers.FirstOrDefault(x => x.Name == name);
        }

        public void Clear()
        {
            this.zenrivikContainers.Clear();
        }
    }
}
