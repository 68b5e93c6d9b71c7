// The widget's settings, filled in by the ScriptX page (the container's mode='X' picks the X handlers); the logic is FUMS.init in jquery.kernel.js.
FUMS.init({
    id: '##ID##',
    filter: '##FILTER##',
    filterDesc: '##FILTER_DESC##',
    fileLengthLimit: ##FILE_LENGTH_LIMIT##,
    maxQueueLimit: ##MAX_QUEUE_LIMIT##,
    maxUploadLimit: ##MAX_UPLOAD_LIMIT##,
    removeConfirmText: '##REMOVE_CONFIRM_TEXT##',
    enableRemoveConfirm: ##ENABLE_REMOVE_CONFIRM##,
    enableWithFileNameOnRemove: ##ENABLE_WITHFILENAME_ONREMOVE##,
    enableTrashRecycle: ##ENABLE_TRASH_RECYCLE##,
    root: '##ROOT##/'
});
