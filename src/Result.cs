namespace MessageSendApiServices
{
    /// <summary>
    /// Outcome of a send call; Code and ErrorMsg are plain strings with no default, so both stay
    /// null unless a caller sets them.
    /// </summary>
    public class Result
    {
        /// <summary>
        /// 返回码
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// 提示error或异常信息
        /// </summary>
        public string ErrorMsg { get; set; }
    }

    /// <summary>
    /// Per-category push counts; each int defaults to zero when unset.
    /// </summary>
    public class StationResult
    {
        /// <summary>
        /// 站点信息推送数量
        /// </summary>
        public int StationNum { get; set; }

        /// <summary>
        /// 电视信息推送数量
        /// </summary>
        public int PlatformPopUpInfoNum { get; set; }

        /// <summary>
        /// 工单推送数量
        /// </summary>
        public int WorkOrderInfoNUm { get; set; }

        /// <summary>
        /// 通知告知推送数量
        /// </summary>
        public int NoticeInfoNum { get; set; }

        /// <summary>
        /// 定时推送数量
        /// </summary>
        public int TimingPushInfoNum { get; set; }
    }
}
