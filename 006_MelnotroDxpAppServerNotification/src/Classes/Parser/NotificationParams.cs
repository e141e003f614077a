using System;

namespace Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Classes.Parser
{
    /// <summary>
    /// Описание полей уведомления
    /// </summary>
    public class NotificationParams
    {
        /// <summary>
        /// Идентификатор Хранилища
        /// </summary>
        public string VaultGuid { get; set; }

        /// <summary>
        /// Идентификатор Рабочего пространства (TransactionGuid)
        /// </summary>
        public string SpaceGuid { get; set; }

        /// <summary>
        /// Идентификатор PLM-объекта
        /// </summary>
        public string ObjectGuid { get; set; }

        /// <summary>
        /// Имя / имя группы PLM-объекта
        /// </summary>
        public string ObjectName { get; set; }

        /// <summary>
        /// Относительный URL документа / директории
        /// </summary>
        public string ObjectUrl { get; set; }

        /// <summary>
        /// Дата и время создания события
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Идентификатор пользователя создавшего событие
        /// </summary>
        public string AuthorGuid { get; set; }

        /// <summary>
        /// Наименование пользователя создавшего событие
        /// </summary>
        public string AuthorUserName { get; set; }

        /// <summary>
        /// Текст сообщения
        /// </summary>
        public string MessageText { get; set; }

        /// <summary>
        /// Вид события
        /// </summary>
        public int EventKind { get; set; }

        /// <summary>
        /// Идентификатор проекта
        /// </summary>
        public string SourceProjectGuid { get; set; }

        /// <summary>
        /// Идентификатор объекта (PlmItem) с которым связан объект по которому приходит уведомление
        /// </summary>
        public string TargetObjectGuid { get; set; }

        /// <summary>
        /// Идентификатор папки объекта по которому приходит уведомление
        /// </summary>
        public string FolderGuid { get; set; }
        
        /// <summary>
        /// Дополнительное текстовое поле для информации
        /// </summary>
        public string Note { get; set; }
    }
}
