using System;

namespace AndroidEntity
{
    // 服务端授权应答反序列化得到的机器信息
    [Serializable]
    public class MachineEntity
    {
    }
}
