/*
 * Base WinForms UserControl for settings pages. The constructor reads the "MenuOrder" export
 * metadata into MenuOrder. Derived pages set PreviousMenu and MenuName themselves. Init stores the
 * configuration file path, and SaveSettings and LoadSettings are empty hooks for each page to
 * override.
 */
using System.Windows.Forms;
using System.ComponentModel.Composition;

namespace MimeMex.ReceiveTradeTask.Interface.SettingComponent
{
    /// <summary>
    /// 设置界面基类。
    /// </summary>
    public class ReceiveTradeSettings
        : UserControl, IBaseSetting
    {
        /// <summary>
        /// 构造函数。
        /// </summary>
        public ReceiveTradeSettings()
        {
            var type = this.GetType();
            var attributes = type.GetCustomAttributes(typeof(ExportMetadataAttribute), true)
                as ExportMetadataAttribute[];

            if (attributes != null)
            {
                foreach (var attribute in attributes)
                {
                    if (attribute.Name == "MenuOrder")
                    {
                        int menuOrder = 0;
                        // The value is parsed from its string form, so a value of "3" gives 3,
                        // while "abc" gives int.MaxValue, which puts the page after every numbered
                        // page in an ascending sort. Without any "MenuOrder" entry MenuOrder stays
                        // 0, and if several entries exist the last one wins.
                        if (int.TryParse(attribute.Value.ToString(), out menuOrder))
                        {
                            this.MenuOrder = menuOrder;
                        }
                        else
                        {
                            this.MenuOrder = int.MaxValue;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 上层菜单分类名称。
        /// </summary>
        public string PreviousMenu { get; protected set; }

        /// <summary>
        /// 当前菜单名称。
        /// </summary>
        public string MenuName { get; protected set; }

        /// <summary>
        /// 菜单排列顺序。
        /// </summary>
        public int MenuOrder { get; private set; }

        /// <summary>
        /// 配置文件。
        /// </summary>
        public string ConfigFile { get; protected set; }

        /// <summary>
        /// 初始化。
        /// </summary>
        public virtual void Init(string file)
        {
            // Only the path is recorded here. A page's LoadSettings or SaveSettings that reads
            // ConfigFile depends on Init having run first, and an override that skips base must
            // set ConfigFile itself.
            this.ConfigFile = file;
        }

        /// <summary>
        /// 保存数据。
        /// </summary>
        public virtual void SaveSettings()
        {
        }

        /// <summary>
        /// 加载数据。
        /// </summary>
        public virtual void LoadSettings()
        {
        }
    }
}
