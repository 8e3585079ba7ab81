
namespace Pelvitix.GARRITRO.Rac.DB
{
    /// <summary>
    /// 最小功能房间定义
    /// </summary>
    public class DbRoomFunction : DbStdNorm
    {
        /// <summary>连接方式选择</summary>
        public DbHardware.Connection Connection;
        /// <summary>
        /// 构造函数
        /// </summary>
        public DbRoomFunction() { }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="id">ID</param>
        /// <param name="name">名称</param>
        /// <param name="description">描述</param>
        public DbRoomFunction(string id, string name, string description = null) : base(id, name, description)
        {
        }

    }
}
