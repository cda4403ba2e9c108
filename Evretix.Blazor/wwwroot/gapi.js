// Google Drive glue that Index reaches through JS.InvokeAsync<IJSObjectReference>("GAPI"). Its
// settings live in gapi.json; Google's sign-in and picker scripts are loaded before it returns.
window.GAPI = async function () {
    const settings = await (await fetch("gapi.json")).json();

    function load(src) {
        return new Promise((resolve, reject) => {
            const script = document.createElement("script");
            script.src = src;
            script.onload = resolve;
            script.onerror = reject;
            document.head.appendChild(script);
        });
    }

    await load(settings.signInScript);
    await load(settings.pickerScript);
    await new Promise(resolve => gapi.load("picker", resolve));

    let token = null;

    // An access token for the drive.file scope, asked for once and kept.
    async function getAccessToken() {
        if (token === null) {
            token = await new Promise((resolve, reject) => google.accounts.oauth2.initTokenClient({
                client_id: settings.clientId,
                scope: "https://www.googleapis.com/auth/drive.file",
                callback: response => response.error ? reject(response) : resolve(response.access_token),
            }).requestAccessToken());
        }
        return token;
    }

    async function files(method, id, body) {
        const response = await fetch(`${settings.apiBaseUrl}/drive/v3/files/${id}?fields=name`, {
            method: method,
            headers: { "Authorization": "Bearer " + await getAccessToken(), "Content-Type": "application/json" },
            body: body,
        });
        if (!response.ok) {
            throw new Error(`${method} ${id}: ${response.status}`);
        }
        return await response.json();
    }

    function pick(view) {
        return getAccessToken().then(accessToken => new Promise(resolve => new google.picker.PickerBuilder()
            .addView(view)
            .setOAuthToken(accessToken)
            .setDeveloperKey(settings.apiKey)
            .setCallback(data => {
                if (data.action === google.picker.Action.PICKED) {
                    resolve(data.docs[0].id);
                } else if (data.action === google.picker.Action.CANCEL) {
                    resolve(null);
                }
            })
            .build()
            .setVisible(true)));
    }

    return {
        // The Drive "Open with" or "New" state in the page URL, as [action, id]; null when there is none.
        parseState() {
            const state = new URLSearchParams(location.search).get("state");
            if (state === null) {
                return null;
            }
            const value = JSON.parse(state);
            return value.action === "open" ? ["open", value.ids[0]] : ["create", value.folderId];
        },
        buildState(id) {
            return "?state=" + encodeURIComponent(JSON.stringify({ action: "open", ids: [id] }));
        },
        downloadUri(id) {
            return `${settings.apiBaseUrl}/drive/v3/files/${id}?alt=media`;
        },
        updateUri(id) {
            return `${settings.apiBaseUrl}/upload/drive/v3/files/${id}?uploadType=media`;
        },
        createUri() {
            return `${settings.apiBaseUrl}/upload/drive/v3/files?uploadType=multipart`;
        },
        getAccessToken: getAccessToken,
        async getName(id) {
            return (await files("GET", id)).name.replace(/\.sekkeisho$/, "");
        },
        async rename(id, name) {
            const value = prompt("名前", name);
            if (!value) {
                return null;
            }
            await files("PATCH", id, JSON.stringify({ name: value + ".sekkeisho" }));
            return value;
        },
        pickFile() {
            return pick(new google.picker.DocsView(google.picker.ViewId.DOCS));
        },
        pickFolder() {
            return pick(new google.picker.DocsView(google.picker.ViewId.FOLDERS).setSelectFolderEnabled(true));
        },
    };
};
