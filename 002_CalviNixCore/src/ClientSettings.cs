namespace CalviNix.Core
{
    /// <summary>
    /// Пользовательские настройки клиента поверх <see cref="IKeyValueStore"/>.
    /// </summary>
    public sealed class ClientSettings
    {
        /// <summary>
        /// Renaming any key here orphans the value already stored under the old name, and reads
        /// fall back to their defaults.
        /// </summary>
        private const string HotkeyKey = "hotkey_binding";
        private const string OnboardedKey = "onboarded";
        private const string ModelModeKey = "model_mode";
        private const string LocalModelUnsupportedKey = "local_model_unsupported";
        private const string AutostartKey = "autostart";
        private const string LanguageKey = "language";
        private const string VoiceKey = "voice_processing";
        private const string ShowHudKey = "show_idle_hud";
        private const string CloseBehaviorKey = "close_behavior";
        private const string AskUpdateKey = "ask_before_update";
        private const string CustomPromptOnKey = "custom_prompt_on";
        private const string CustomPromptKey = "custom_prompt";
        private const string PricingPlansCacheJsonKey = "pricing_plans_cache_v1";
        private const string MicrophoneDeviceIdKey = "microphone_device_id";
        private const string UpdateFirstAttemptedKey = "update_first_attempted";

        private readonly IKeyValueStore _store;

        public ClientSettings(IKeyValueStore store)
        {
            _store = store;
        }

        public HotkeyBinding Hotkey
        {
            // A missing key reaches Parse as null, which yields HotkeyBinding.Default.
            get => HotkeyBinding.Parse(_store.Get(HotkeyKey));
            set => _store.Set(HotkeyKey, value.Serialize());
        }

        public bool IsOnboarded
        {
            // For "1"/"0" flags, only the exact string "1" reads as true. A missing key or any
            // other value reads as false.
            get => _store.Get(OnboardedKey) == "1";
            set => _store.Set(OnboardedKey, value ? "1" : "0");
        }

        /// <summary>
        /// Флаг, что первая попытка обновления в этой установке уже была.
        /// </summary>
        public bool UpdateFirstAttempted
        {
            get => _store.Get(UpdateFirstAttemptedKey) == "1";
            set => _store.Set(UpdateFirstAttemptedKey, value ? "1" : "0");
        }

        public ModelMode ModelMode
        {
            // Anything other than "local", including a missing key, reads as Cloud.
            get => _store.Get(ModelModeKey) == "local" ? ModelMode.Local : ModelMode.Cloud;
            set => _store.Set(ModelModeKey, value == ModelMode.Local ? "local" : "cloud");
        }

        /// <summary>
        /// Запомнено, что локальная модель на этом устройстве не поддерживается.
        /// </summary>
        public bool LocalModelUnsupported
        {
            get => _store.Get(LocalModelUnsupportedKey) == "1";
            set => _store.Set(LocalModelUnsupportedKey, value ? "1" : "0");
        }

        public bool Autostart
        {
            get => _store.Get(AutostartKey) == "1";
            set => _store.Set(AutostartKey, value ? "1" : "0");
        }

        /// <summary>
        /// Id выбранного устройства захвата речи. <c>null</c> — «Авто» (устройство по умолчанию).
        /// </summary>
        public string? MicrophoneDeviceId
        {
            get
            {
                var v = _store.Get(MicrophoneDeviceIdKey);
                return string.IsNullOrEmpty(v) ? null : v;
            }
            // Null is stored as an empty string, and the getter turns empty back into null, so
            // "Auto" round-trips.
            set => _store.Set(MicrophoneDeviceIdKey, value ?? "");
        }

        /// <summary>
        /// Принудительный код языка. Пустая строка — авто-определение.
        /// </summary>
        public string Language
        {
            get => _store.Get(LanguageKey) ?? "";
            set => _store.Set(LanguageKey, value ?? "");
        }

        public VoiceProcessingMode VoiceProcessing
        {
            // A missing or unknown value reads as Off. The setter likewise writes "off" for any
            // value it does not list.
            get => _store.Get(VoiceKey) switch
            {
                "auto" => VoiceProcessingMode.Auto,
                "always" => VoiceProcessingMode.Always,
                _ => VoiceProcessingMode.Off,
            };
            set => _store.Set(VoiceKey, value switch
            {
                VoiceProcessingMode.Auto => "auto",
                VoiceProcessingMode.Always => "always",
                _ => "off",
            });
        }

        public bool ShowIdleHud
        {
            // This is the only flag that defaults to true. Only a stored "0" hides the HUD, so a
            // missing key shows it.
            get => _store.Get(ShowHudKey) != "0";
            set => _store.Set(ShowHudKey, value ? "1" : "0");
        }

        /// <summary>
        /// <c>true</c> = закрытие окна завершает приложение целиком;
        /// <c>false</c> (по умолчанию) = окно прячется в трей, приложение продолжает работать.
        /// </summary>
        public bool QuitOnClose
        {
            // Only "quit" means quit. False is written as "minimize", and a missing key also reads
            // as false.
            get => _store.Get(CloseBehaviorKey) == "quit";
            set => _store.Set(CloseBehaviorKey, value ? "quit" : "minimize");
        }

        /// <summary>
        /// <c>true</c> = спрашивать пользователя перед установкой обновления.
        /// </summary>
        public bool AskBeforeUpdate
        {
            get => _store.Get(AskUpdateKey) == "1";
            set => _store.Set(AskUpdateKey, value ? "1" : "0");
        }

        /// <summary>
        /// Включён ли личный промпт (<see cref="CustomPrompt"/>) вместо встроенного.
        /// </summary>
        public bool CustomPromptEnabled
        {
            // This flag alone does not switch the prompt. CustomPromptIfSet also requires
            // non-whitespace text in CustomPrompt.
            get => _store.Get(CustomPromptOnKey) == "1";
            set => _store.Set(CustomPromptOnKey, value ? "1" : "0");
        }

        /// <summary>
        /// Личный промпт: одно поле для всех языков.
        /// </summary>
        public string CustomPrompt
        {
            get => _store.Get(CustomPromptKey) ?? "";
            // Text is stored as given. A whitespace-only prompt is kept but treated as unset by
            // CustomPromptIfSet.
            set => _store.Set(CustomPromptKey, value ?? "");
        }

        /// <summary>
        /// JSON-снимок списка тарифов из последнего успешного ответа сервера.
        /// Пустая строка — снимка ещё нет.
        /// </summary>
        public string PricingPlansCacheJson
        {
            get => _store.Get(PricingPlansCacheJsonKey) ?? "";
            // Setting null or an empty string leaves the cache empty, which reads as having no
            // snapshot.
            set => _store.Set(PricingPlansCacheJsonKey, value ?? "");
        }

        /// <summary>Системный промпт, который реально используется: личный из
        /// <see cref="CustomPrompt"/>, если его включили и он не пустой, иначе встроенный.</summary>
        public string EffectiveSystemPrompt => CustomPromptIfSet ?? "Расшифруй речь дословно — слова автора передавай как есть, не перефразируй и не подбирай синонимы.\n\nУбирай только:\n— слова-паразиты-заполнители (так, ну, типа, как бы, короче, вот, это самое, в общем, собственно, соответственно, эээ, мм, значит, прямо, реально, буквально, типо), когда они не несут смысл\n— повторы и оговорки («я-я-я», «я хотел-я хочу подумать»)\n— нечаянные обрывы фразы\n\nРасставь пунктуацию и заглавные.\nРаздели на абзацы по смене темы.\nПеречисления — списком с тире.\n\nСмешение ru/en сохраняй как есть, не переводи.\nТишина → пустая строка, не выдумывай.\n\nТолько текст без пояснений и кавычек.";

        /// <summary>
        /// <c>null</c>, пока <see cref="CustomPromptEnabled"/> выключен или поле пустое.
        /// </summary>
        public string? CustomPromptIfSet => CustomPromptEnabled && !string.IsNullOrWhiteSpace(CustomPrompt)
            ? CustomPrompt
            : null;
    }
}
