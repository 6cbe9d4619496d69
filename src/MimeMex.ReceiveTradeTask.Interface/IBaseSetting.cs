namespace MimeMex.ReceiveTradeTask.Interface
{
    /// <summary>
    /// 设置界面基类接口。
    /// </summary>
    public interface IBaseSetting
    {
        /// <summary>
        /// 上层菜单名。
        /// </summary>
        string PreviousMenu { get; }

        /// <summary>
        /// 设置菜单名。
        /// </summary>
        string MenuName { get; }

        /// <summary>
        /// 菜单排列顺序。
        /// </summary>
        int MenuOrder { get; }

        /// <summary>
        /// 配置文件。
        /// </summary>
        string ConfigFile { get; }

        /// <summary>
        /// 初始化。
        /// </summary>
        /// <param name="file">配置文件。</param>
        void Init(string file);

        /// <summary>
        /// 保存配置数据。
        /// </summary>
        void SaveSettings();

        /// <summary>
        /// 加载配置数据。
        /// </summary>
        void LoadSettings();
    }
}
