// Stand-in for Google's sign-in and picker scripts, served by the stubs host: only the members
// that gapi.js calls. Sign-in hands out a token without asking; the picker lists the host's files
// (or folders) in a prompt and gives the chosen one's id, or a cancel.
window.gapi = {
    load(name, callback) {
        callback();
    },
};

window.google = {
    accounts: {
        oauth2: {
            initTokenClient(config) {
                return {
                    requestAccessToken() {
                        config.callback({ access_token: "stand-in" });
                    },
                };
            },
        },
    },
    picker: {
        ViewId: { DOCS: "docs", FOLDERS: "folders" },
        Action: { PICKED: "picked", CANCEL: "cancel" },
        DocsView: class {
            constructor(viewId) {
                this.folders = viewId === "folders";
            }
            setSelectFolderEnabled() {
                return this;
            }
        },
        PickerBuilder: class {
            addView(view) {
                this.view = view;
                return this;
            }
            setOAuthToken(token) {
                this.token = token;
                return this;
            }
            setDeveloperKey() {
                return this;
            }
            setCallback(callback) {
                this.callback = callback;
                return this;
            }
            build() {
                return { setVisible: () => this.show() };
            }
            async show() {
                const response = await fetch("drive/v3/files", { headers: { "Authorization": "Bearer " + this.token } });
                const files = (await response.json()).files
                    .filter(x => (x.mimeType === "application/vnd.google-apps.folder") === this.view.folders);
                const answer = prompt(files.map((x, i) => `${i + 1}: ${x.name}`).join("\n"), files.length > 0 ? "1" : "");
                const file = files[Number(answer) - 1];
                this.callback(answer !== null && file ? { action: "picked", docs: [{ id: file.id }] } : { action: "cancel" });
            }
        },
    },
};
