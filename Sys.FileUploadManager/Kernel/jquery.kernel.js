// Client logic of the upload widget that FileUploadManager renders; Script/template.js and
// ScriptX/template.js call FUMS.init with the control's settings. Plain JavaScript: the widget's
// file input, XMLHttpRequest to upload.ashx and to manage.ashx (managex_cs.ashx when mode='X').
var FUMS = (function () {
    function byId(id) {
        return document.getElementById(id);
    }

    function post(url, fields, done, progress) {
        var data = new FormData();
        for (var name in fields) {
            data.append(name, fields[name]);
        }
        var xhr = new XMLHttpRequest();
        xhr.open('POST', url);
        if (progress) {
            xhr.upload.onprogress = progress;
        }
        xhr.onload = function () { done(xhr.responseText); };
        xhr.send(data);
    }

    // "*.jpg;*.png" style filters; "*.*" lets every file through.
    function allowed(filter, name) {
        return filter.split(';').some(function (pattern) {
            pattern = pattern.trim().toLowerCase();
            return pattern === '*.*' || pattern === '*' || pattern === ''
                || name.toLowerCase().slice(-(pattern.length - 1)) === pattern.slice(1);
        });
    }

    function size(len) {
        var kb = Math.round(len / 1024 * 100) / 100;
        return kb > 1000 ? Math.round(kb * 0.001 * 100) / 100 + 'MB' : kb + 'KB';
    }

    function init(o) {
        var box = byId(o.id);
        if (!box) {
            return;
        }
        var x = box.getAttribute('mode') === 'X';
        var manage = o.root + (x ? 'managex_cs.ashx' : 'manage.ashx');
        var download = o.root + (x ? 'filex/' : 'file/');
        var enable = byId(o.id + '_Enable');
        var canRemove = enable.value === '1';
        var canDownload = enable.getAttribute('dl') === '1';
        var uploaded = byId(o.id + '_uploaded');
        var queue = byId(o.id + '_queuelist');
        var trash = byId(o.id + '_Trash');
        var input = byId(o.id + '_FileData');
        var count = 0;

        function pk() {
            return byId(o.id + '_PK').value;
        }

        function call(fields, done) {
            fields.PK = pk();
            post(manage, fields, done || list);
        }

        function confirmed(file) {
            return !o.enableRemoveConfirm
                || confirm(o.removeConfirmText + (o.enableWithFileNameOnRemove ? '\n' + file.name : ''));
        }

        function item(file, parent) {
            var div = document.createElement('div');
            div.className = 'uploadedItem';
            var label = document.createElement(canDownload ? 'a' : 'span');
            label.className = 'fileName';
            label.textContent = file.name + ' (' + size(file.len) + ')';
            if (canDownload) {
                label.href = download + '?v=' + file.id.substr(0, 12) + '&k=' + file.id.substr(12) + '&s=' + file.s;
                label.target = '_blank';
            }
            div.appendChild(label);
            function action(text, className, fields, ask) {
                var a = document.createElement('a');
                a.href = '#';
                a.className = className;
                a.textContent = text;
                a.onclick = function (e) {
                    e.preventDefault();
                    if (!ask || confirmed(file)) {
                        call(fields);
                    }
                };
                div.appendChild(document.createTextNode(' '));
                div.appendChild(a);
            }
            if (canRemove && file.s === 'trash') {
                action('還原', 'restore', { mode: 'restore', name: file.id });
                action('刪除', 'remove', { mode: 'del', s: 'trash', name: file.id }, true);
            } else if (canRemove) {
                action('刪除', 'remove', { mode: 'del', s: file.s, name: file.id, recycle: file.s === 'R' && o.enableTrashRecycle ? '1' : '0' }, true);
            }
            parent.appendChild(div);
        }

        function list() {
            call({ mode: 'listUploaded' }, function (text) {
                var files = text === '0' ? [] : JSON.parse(text);
                uploaded.innerHTML = '';
                if (trash) {
                    Array.prototype.slice.call(trash.querySelectorAll('.uploadedItem')).forEach(function (n) { trash.removeChild(n); });
                }
                count = 0;
                files.forEach(function (file) {
                    if (file.s !== 'trash') {
                        count++;
                        item(file, uploaded);
                    } else if (trash) {
                        item(file, trash);
                    }
                });
            });
        }

        if (input) {
            input.multiple = o.maxQueueLimit > 1;
            input.onchange = function () {
                var files = Array.prototype.slice.call(input.files);
                input.value = '';
                var pending = files.length;
                files.forEach(function (file, i) {
                    var row = document.createElement('div');
                    row.className = 'queueItem';
                    row.textContent = file.name;
                    queue.appendChild(row);
                    var error = i >= o.maxQueueLimit ? '超過列隊數量上限'
                        : !allowed(o.filter, file.name) ? '檔案格式不符：' + o.filterDesc
                        : file.size > o.fileLengthLimit ? '檔案超過大小限制'
                        : count >= o.maxUploadLimit ? '已達上傳數量上限' : null;
                    if (error) {
                        row.textContent = file.name + ' ' + error;
                        pending--;
                        return;
                    }
                    count++;
                    post(o.root + 'upload.ashx', { PK: pk(), Filedata: file }, function () {
                        queue.removeChild(row);
                        if (--pending === 0) {
                            list();
                        }
                    }, function (e) {
                        if (e.lengthComputable) {
                            row.textContent = file.name + ' ' + Math.round(e.loaded * 100 / e.total) + '%';
                        }
                    });
                });
            };
        }
        if (trash) {
            trash.querySelector('a.clear').onclick = function (e) {
                e.preventDefault();
                call({ mode: 'clear' });
            };
        }
        list();
    }

    return {
        init: function (o) {
            if (document.readyState === 'loading') {
                document.addEventListener('DOMContentLoaded', function () { init(o); });
            } else {
                init(o);
            }
        }
    };
})();
