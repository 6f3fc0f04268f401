{{~ name = MicroserviceNameWithoutPostfix | string.downcase ~}}
apiVersion: apps/v1
kind: Deployment
metadata:
  name: {%{{{ .Release.Name }}}%}-{{ name }}
spec:
  selector:
    matchLabels:
      app: {%{{{ .Release.Name }}}%}-{{ name }}
  template:
    metadata:
      labels:
        app: {%{{{ .Release.Name }}}%}-{{ name }}
    spec:
      containers:
      - name: {{ name }}
        image: "{%{{{ .Values.image.repository }}:{{ .Values.image.tag }}}%}"
        imagePullPolicy: "{%{{{ .Values.image.pullPolicy }}}%}"
        ports:
        - name: http
          containerPort: 80
        env:
        - name: "ConnectionStrings__Default"
          value: "{%{{{ .Values.global.connectionStrings.}%}{{ name }}{%{ }}}%}"
{{- if AuthServerHelmName != "" && AuthServerHelmName != null }}
        - name: "AuthServer__Authority"
          value: "{%{{{ include "}%}{{ MicroserviceName }}.hosts.{{ AuthServerHelmName }}{%{" . }}}%}"
{{- end }}
{{- if GatewaysCorsUrls != "" && GatewaysCorsUrls != null }}
        - name: "App__CorsOrigins"
          value: "{{ GatewaysCorsUrls }}"
{{- end }}
