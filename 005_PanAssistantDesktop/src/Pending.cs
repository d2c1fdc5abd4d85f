namespace PanAssistant.Services { class _x {} }
