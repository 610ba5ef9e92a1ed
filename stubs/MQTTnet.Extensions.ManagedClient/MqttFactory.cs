// Stand-in for MQTTnet 4's MqttFactory: the client factory under its former name, as 005 calls it.
namespace MQTTnet
{
    public class MqttFactory : MqttClientFactory
    {
    }
}
