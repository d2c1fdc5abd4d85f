namespace PanAssistantDesktop { public sealed class RoomBridgeClient { } }
namespace PanAssistant.Services { class _x {} }
