/*
 * A SignalR hub whose single method replies only to the calling connection, sending a start or
 * stop text on ReceiveDeviceStatusUpdate.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;

namespace DalreVan
{
    public class DeviceStatusHub : Hub
    {
        /// <summary>
        /// 开始或停止设备状态监控
        /// </summary>
        /// <param name="onOff">1 表示开始，其他值表示停止</param>
        public async Task StartDeviceStatusUpdates(int onOff)
        {
            // Only exactly 1 means start; 0, negatives and any other value take the stop branch.
            if (onOff == 1)
            {
                // Clients.Caller targets just this connection, so other connected clients receive
                // nothing.
                await Clients.Caller.SendAsync("ReceiveDeviceStatusUpdate", "开始设备状态监控");
                
            }
            else
            {
                await Clients.Caller.SendAsync("ReceiveDeviceStatusUpdate", "停止设备状态监控");
            }
            
        }
    }
}
