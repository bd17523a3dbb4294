/*
 * Keeps an in-memory, ordered list of print jobs. Callers add jobs, remove them, move them one
 * step at a time and read the list as a copy.
 */
using BatchPrinter.Models;
using System.Collections.Generic;

namespace BatchPrinter.Services
{
    /// <summary>
    /// 打印队列服务
    /// </summary>
    public class PrintQueueService
    {
        private readonly List<PrintJob> _queue = new List<PrintJob>();

        /// <summary>
        /// 添加打印任务
        /// </summary>
        public void AddJob(PrintJob job)
        {
            _queue.Add(job);
        }

        /// <summary>
        /// 移除打印任务
        /// </summary>
        public void RemoveJob(string jobId)
        {
            // Removes every job carrying that Id, so duplicates go together. An unknown Id changes
            // nothing.
            _queue.RemoveAll(j => j.Id == jobId);
        }

        /// <summary>
        /// 上移任务
        /// </summary>
        public void MoveJobUp(string jobId)
        {
            // Swaps the job with the one before it: for jobs [a, b, c], moving c up gives [a, c,
            // b]. The first job or an unknown Id (index -1) is left alone, and only the first
            // match moves.
            int index = _queue.FindIndex(j => j.Id == jobId);
            if (index > 0)
            {
                var temp = _queue[index];
                _queue.RemoveAt(index);
                _queue.Insert(index - 1, temp);
            }
        }

        /// <summary>
        /// 下移任务
        /// </summary>
        public void MoveJobDown(string jobId)
        {
            int index = _queue.FindIndex(j => j.Id == jobId);
            // The last job and unknown Ids are skipped, because neither has a successor to swap
            // with.
            if (index >= 0 && index < _queue.Count - 1)
            {
                var temp = _queue[index];
                _queue.RemoveAt(index);
                _queue.Insert(index + 1, temp);
            }
        }

        /// <summary>
        /// 获取队列快照
        /// </summary>
        public List<PrintJob> GetQueue()
        {
            // Returns a shallow copy, so reordering the result leaves the queue untouched while
            // the job objects themselves are shared.
            return new List<PrintJob>(_queue);
        }

        /// <summary>
        /// 清空队列
        /// </summary>
        public void Clear()
        {
            _queue.Clear();
        }
    }
}
